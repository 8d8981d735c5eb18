/*
 * Builds a fixed-size settings window for the cat and keeps it two-way bound to the CatApplication
 * owner. Each control's handler forwards the user's choice to a method on the owner. The owner
 * raises Changed, and the form then rebuilds every text, selection and value from app.Prefs in
 * Sync. While Sync runs, the syncing flag is set so that the value changes Sync makes are not sent
 * back to the owner. Slider drags send live values, and the Commit calls run on release and again
 * in Dispose.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CursorCat
{
    /// <summary>
    /// 다국어 한 화면 인터페이스 — v7
    /// v7: 창 크기를 고정(FormBorderStyle.FixedSingle)해 사용자가 작게 만들 수 있던 문제를 해결하고,
    ///     모든 요소를 명시 크기 대신 TableLayoutPanel + Dock.Fill 로 배치했습니다.
    ///     글꼴은 "맑은 고딕" 10pt 이며 DPI 기준(AutoScaleMode.Dpi)으로 확대합니다.
    ///     고양이 미리보기 상자는 PictureBoxSizeMode.CenterImage 로 가운데에 그립니다.
    ///     크기 슬라이더는 5~80(0.5~8배)입니다.
    /// </summary>
    internal sealed class SettingsForm : Form
    {
        /// <summary>
        /// Single owner of all state: every handler calls into it, and Sync reads app.Prefs,
        /// PetPixelSize, Paused and Hidden from it.
        /// </summary>
        private readonly CatApplication app;
        /// <summary>
        /// Index i matches catCodes[i] both in the constructor and in Sync, so the two code arrays
        /// must list the coats in the same order.
        /// </summary>
        private readonly Button[] cats = new Button[5];
        private readonly PictureBox preview;
        private readonly TrackBar sizeSlider, opacitySlider;
        private readonly Label sizeLabel, opacityLabel;
        private readonly ComboBox speedBox, languageBox;
        private readonly CheckBox animation;
        private readonly Button pause, visibility;
        private readonly Label title, subtitle, chooseCat, note;
        private readonly LinkLabel exit;
        /// <summary>
        /// SettingRow fills these by index, and Sync relies on the order 0 size, 1 opacity, 2
        /// speed, 3 language.
        /// </summary>
        private readonly Label[] rowLabels = new Label[4];
        /// <summary>
        /// True only while Sync is writing control values. Every handler checks it, so programmatic
        /// changes are not echoed back to app.
        /// </summary>
        private bool syncing;

        private readonly Color ink = Color.FromArgb(81, 60, 48);
        private readonly Color paper = Color.FromArgb(255, 249, 242);
        private readonly Color accent = Color.FromArgb(244, 211, 172);

        public SettingsForm(CatApplication owner, Icon icon)
        {
            app = owner;
            // Sync sets the same caption again on every language change. This first assignment
            // only covers the time before Sync runs.
            Text = L.Get(app.Prefs.Language, "app") + " v7";
            Icon = icon;
            Font = new Font("맑은 고딕", 10F);
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = paper;
            ForeColor = ink;
            // With AutoScaleDimensions at 96 DPI and AutoScaleMode.Dpi, this size is in 96-DPI
            // units and is scaled on higher-DPI screens.
            ClientSize = new Size(424, 754);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 14;
            root.Padding = new Padding(24, 18, 24, 16);
            root.BackColor = paper;
            root.AutoScroll = true;
            // Fourteen fixed row heights sum to 715px, and with the 18+16 vertical padding that
            // makes 749px, which fits the 754px client height. AutoScroll covers any overflow.
            // Rows 0–12 receive controls in the order added below, and row 13 gets no control.
            int[] heights = { 36, 38, 116, 26, 48, 92, 92, 48, 38, 48, 48, 54, 30, 1 };
            foreach (int pixelHeight in heights) root.RowStyles.Add(new RowStyle(SizeType.Absolute, pixelHeight));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            Controls.Add(root);

            title = MakeLabel("", 17, true);
            root.Controls.Add(title, 0, 0);
            subtitle = MakeLabel("", 10, false);
            subtitle.ForeColor = Color.FromArgb(124, 102, 87);
            root.Controls.Add(subtitle, 0, 1);

            preview = new PictureBox();
            preview.Dock = DockStyle.Fill;
            preview.SizeMode = PictureBoxSizeMode.CenterImage;
            preview.BackColor = paper;
            preview.TabStop = false;
            root.Controls.Add(preview, 0, 2);
            chooseCat = MakeLabel("", 10, true);
            root.Controls.Add(chooseCat, 0, 3);

            TableLayoutPanel catLine = new TableLayoutPanel();
            catLine.Dock = DockStyle.Fill;
            catLine.ColumnCount = 5;
            catLine.RowCount = 1;
            catLine.Margin = new Padding(0, 0, 0, 8);
            // Sync overwrites these button texts with L.Get(language, code), so these strings show
            // only until the first Sync.
            string[] catLabels = { "치즈", "검은", "흰색", "샴", "고등어" };
            string[] catCodes = { "orange", "black", "white", "siamese", "tabby" };
            for (int index = 0; index < catCodes.Length; index++)
            {
                catLine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
                cats[index] = MakeButton(catLabels[index]);
                // The for-loop variable is shared by all iterations. Copying the code into a
                // per-iteration local lets each delegate keep its own coat instead of reading the
                // final index.
                string coat = catCodes[index];
                cats[index].Click += delegate { app.SetCoat(coat); };
                catLine.Controls.Add(cats[index], index, 0);
            }
            root.Controls.Add(catLine, 0, 4);

            sizeLabel = MakeLabel("커서 ×0.8 · 14px", 10, false);
            sizeSlider = new TrackBar();
            sizeSlider.Dock = DockStyle.Fill;
            // The value is in tenths of the cursor size, so 5..80 means ×0.5..×8. Sync assigns
            // app.Prefs.SizeTenths directly, and TrackBar throws if that falls outside this range.
            sizeSlider.Minimum = 5; sizeSlider.Maximum = 80;
            sizeSlider.SmallChange = 1; sizeSlider.LargeChange = 5;
            sizeSlider.TickFrequency = 10; sizeSlider.AutoSize = false;
            sizeSlider.AccessibleName = "고양이 크기 슬라이더";
            sizeSlider.AccessibleDescription = "좌우로 드래그해 마우스 커서 대비 크기를 조절합니다. 0.5배부터 8배까지입니다.";
            // Drag updates pass false. The CommitSize calls below run when the mouse or key is
            // released.
            sizeSlider.ValueChanged += delegate { if (!syncing) app.SetSizeTenths(sizeSlider.Value, false); };
            // 마우스 버튼이나 키를 놓을 때 저장한다.
            sizeSlider.MouseUp += delegate { app.CommitSize(); };
            sizeSlider.KeyUp += delegate { app.CommitSize(); };
            TableLayoutPanel sizeStack = new TableLayoutPanel();
            sizeStack.Dock = DockStyle.Fill;
            sizeStack.ColumnCount = 1;
            sizeStack.RowCount = 2;
            sizeStack.Margin = new Padding(0);
            sizeStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
            sizeStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            sizeStack.Controls.Add(sizeLabel, 0, 0);
            sizeStack.Controls.Add(sizeSlider, 0, 1);
            root.Controls.Add(SettingRow(0, sizeStack), 0, 5);

            opacityLabel = MakeLabel("0% · 선명하게", 10, false);
            opacitySlider = new TrackBar();
            opacitySlider.Dock = DockStyle.Fill;
            opacitySlider.Minimum = 0; opacitySlider.Maximum = 80;
            opacitySlider.SmallChange = 5; opacitySlider.LargeChange = 10;
            opacitySlider.TickFrequency = 20; opacitySlider.AutoSize = false;
            opacitySlider.AccessibleName = "고양이 투명도 슬라이더";
            opacitySlider.AccessibleDescription = "좌우로 드래그해 고양이의 투명도를 0%부터 80%까지 조절합니다.";
            // The slider shows transparency while app stores opacity, so the value is inverted.
            // For example, slider 30 sends 70, and the 0..80 range maps to opacity 100..20.
            opacitySlider.ValueChanged += delegate { if (!syncing) app.SetOpacityPercent(100 - opacitySlider.Value, false); };
            opacitySlider.MouseUp += delegate { app.CommitOpacity(); };
            opacitySlider.KeyUp += delegate { app.CommitOpacity(); };
            TableLayoutPanel opacityStack = new TableLayoutPanel();
            opacityStack.Dock = DockStyle.Fill;
            opacityStack.ColumnCount = 1;
            opacityStack.RowCount = 2;
            opacityStack.Margin = new Padding(0);
            opacityStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
            opacityStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            opacityStack.Controls.Add(opacityLabel, 0, 0);
            opacityStack.Controls.Add(opacitySlider, 0, 1);
            root.Controls.Add(SettingRow(1, opacityStack), 0, 6);

            speedBox = MakeCombo(new string[] { "느긋하게", "사뿐사뿐 · 기본", "잰걸음" });
            speedBox.AccessibleName = "따라오는 속도";
            speedBox.SelectedIndexChanged += delegate
            {
                // Index 0/1/2 maps to speed 100/180/320. This array must match the one Sync
                // searches, or the saved speed will not reselect. An index of -1 (no selection) is
                // skipped.
                if (!syncing && speedBox.SelectedIndex >= 0) app.SetSpeed(new int[] { 100, 180, 320 }[speedBox.SelectedIndex]);
            };
            root.Controls.Add(SettingRow(2, speedBox), 0, 7);

            animation = new CheckBox();
            animation.Text = "걷기 애니메이션 켜기";
            animation.Dock = DockStyle.Fill;
            animation.AutoSize = true;
            animation.ForeColor = ink;
            animation.CheckedChanged += delegate { if (!syncing) app.SetAnimate(animation.Checked); };
            root.Controls.Add(animation, 0, 8);

            languageBox = MakeCombo(L.Names);
            languageBox.SelectedIndexChanged += delegate
            {
                // L.Names and L.Codes are read by the same index, so the two arrays must stay
                // parallel.
                if (!syncing && languageBox.SelectedIndex >= 0) app.SetLanguage(L.Codes[languageBox.SelectedIndex]);
            };
            root.Controls.Add(SettingRow(3, languageBox), 0, 9);

            TableLayoutPanel actions = new TableLayoutPanel();
            actions.Dock = DockStyle.Fill;
            actions.ColumnCount = 2;
            actions.RowCount = 1;
            actions.Margin = new Padding(0, 4, 0, 6);
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            pause = MakeButton("잠깐 쉬기");
            pause.Click += delegate { app.TogglePause(); };
            visibility = MakeButton("숨기기");
            visibility.Click += delegate { app.ToggleHidden(); };
            actions.Controls.Add(pause, 0, 0);
            actions.Controls.Add(visibility, 1, 0);
            root.Controls.Add(actions, 0, 10);

            note = MakeLabel("", 9, false);
            note.ForeColor = Color.FromArgb(124, 102, 87);
            root.Controls.Add(note, 0, 11);

            exit = new LinkLabel();
            exit.Dock = DockStyle.Fill;
            exit.LinkColor = ink; exit.ActiveLinkColor = ink; exit.VisitedLinkColor = ink;
            exit.AutoSize = true;
            exit.LinkClicked += delegate { app.Exit(); };
            root.Controls.Add(exit, 0, 12);

            // Subscribed only after every control exists, because Sync touches all of them.
            app.Changed += AppChanged;
            // The first Sync replaces all placeholder texts and loads the current preferences into
            // the controls.
            Sync();
        }

        /// <summary>
        /// AutoSize is off so that Dock.Fill, not the text length, decides the label's size inside
        /// its table cell. Each call creates its own Font.
        /// </summary>
        private Label MakeLabel(string text, float size, bool bold)
        {
            Label label = new Label();
            label.Text = text;
            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Font = new Font("맑은 고딕", size, bold ? FontStyle.Bold : FontStyle.Regular);
            label.Margin = new Padding(0);
            label.AutoSize = false;
            return label;
        }

        /// <summary>
        /// The right margin of 6px keeps neighbouring buttons in the 5-column coat row and the
        /// 2-column action row from touching.
        /// </summary>
        private Button MakeButton(string text)
        {
            Button button = new Button();
            button.Text = text;
            button.Dock = DockStyle.Fill;
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = Color.White;
            button.ForeColor = ink;
            button.Margin = new Padding(0, 0, 6, 0);
            button.Cursor = Cursors.Hand;
            button.FlatAppearance.BorderColor = Color.FromArgb(198, 176, 158);
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(252, 231, 207);
            return button;
        }

        /// <summary>
        /// DropDownList keeps the user from typing free text, so SelectedIndex is always an item
        /// index or -1.
        /// </summary>
        private ComboBox MakeCombo(string[] labels)
        {
            ComboBox box = new ComboBox();
            box.Dock = DockStyle.Fill;
            box.DropDownStyle = ComboBoxStyle.DropDownList;
            box.BackColor = Color.White;
            box.ForeColor = ink;
            box.Margin = new Padding(0, 6, 6, 4);
            box.Items.AddRange(labels);
            return box;
        }

        /// <summary>
        /// Places a label in a fixed 132px column and the given control in the remaining width. It
        /// stores the label in rowLabels[index], so index must be 0..3.
        /// </summary>
        private Control SettingRow(int index, Control control)
        {
            TableLayoutPanel row = new TableLayoutPanel();
            row.Dock = DockStyle.Fill;
            row.ColumnCount = 2;
            row.RowCount = 1;
            row.Margin = new Padding(0);
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            rowLabels[index] = MakeLabel("", 10, false);
            row.Controls.Add(rowLabels[index], 0, 0);
            row.Controls.Add(control, 1, 0);
            return row;
        }

        private void AppChanged(object sender, EventArgs args) { Sync(); }

        private void Sync()
        {
            // Setting SelectedIndex, Value and Checked below raises the same events the user
            // triggers. The flag makes those handlers do nothing, and finally clears it even if an
            // assignment throws.
            syncing = true;
            try
            {
                string language = app.Prefs.Language;
                Text = L.Get(language, "app") + " v7";
                title.Text = L.Get(language, "title");
                subtitle.Text = L.Get(language, "subtitle");
                chooseCat.Text = L.Get(language, "chooseCat");
                rowLabels[0].Text = L.Get(language, "size");
                rowLabels[1].Text = L.Get(language, "opacity");
                rowLabels[2].Text = L.Get(language, "speed");
                rowLabels[3].Text = L.Get(language, "language");
                string[] speedKeys = { "slow", "normal", "fast" };
                // Replaces the three speed items in place by index, so speedBox must already hold
                // exactly three items.
                for (int index = 0; index < speedKeys.Length; index++) speedBox.Items[index] = L.Get(language, speedKeys[index]);
                // An unknown language code gives -1, which leaves the combo with no selection.
                languageBox.SelectedIndex = Array.IndexOf(L.Codes, language);
                animation.Text = L.Get(language, "animation");
                note.Text = L.Get(language, "note");
                exit.Text = L.Get(language, "exit");
                sizeSlider.AccessibleName = L.Get(language, "sizeSlider");
                sizeSlider.AccessibleDescription = L.Get(language, "sizeHelp");
                opacitySlider.AccessibleName = L.Get(language, "opacitySlider");
                opacitySlider.AccessibleDescription = L.Get(language, "opacityHelp");
                speedBox.AccessibleName = L.Get(language, "speed");
                languageBox.AccessibleName = L.Get(language, "language");
                string[] catCodes = { "orange", "black", "white", "siamese", "tabby" };
                for (int index = 0; index < cats.Length; index++)
                {
                    cats[index].Text = L.Get(language, catCodes[index]);
                    cats[index].AccessibleName = cats[index].Text + " " + L.Get(language, "select");
                    // Only the coat equal to app.Prefs.Coat gets the accent background. The
                    // matching description key gives screen readers the same selected or
                    // not-selected state.
                    cats[index].BackColor = app.Prefs.Coat == catCodes[index] ? accent : Color.White;
                    cats[index].AccessibleDescription = L.Get(language, app.Prefs.Coat == catCodes[index] ? "selected" : "notSelected");
                }
                // The preview edge is three times the pet size, clamped to 24..108. For example,
                // 14px gives 42, 50px gives 150 and is capped to 108, and 5px gives 15 and is
                // raised to 24.
                preview.Image = app.Preview(app.Prefs.Coat, Math.Min(108, Math.Max(24, app.PetPixelSize * 3)));
                sizeSlider.Value = app.Prefs.SizeTenths;
                // SizeTenths 8 shows "×0.8". The invariant culture keeps the decimal point a
                // period whatever the system locale is.
                sizeLabel.Text = L.Get(language, "cursor") + " ×" + (app.Prefs.SizeTenths / 10.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " · " + app.PetPixelSize + "px";
                // Same inversion as the handler: opacity 100 puts the slider at 0. An opacity
                // below 20 would fall outside the slider's range.
                opacitySlider.Value = 100 - app.Prefs.OpacityPercent;
                // The "clear" wording appears only at full opacity (0% on the label). Every other
                // value uses "soft".
                opacityLabel.Text = (100 - app.Prefs.OpacityPercent) + "% · " + L.Get(language, app.Prefs.OpacityPercent == 100 ? "clear" : "soft");
                // A speed not in the list gives -1 and clears the selection. The array must match
                // the one in the SelectedIndexChanged handler.
                speedBox.SelectedIndex = Array.IndexOf(new int[] { 100, 180, 320 }, app.Prefs.Speed);
                animation.Checked = app.Prefs.Animate;
                pause.Text = L.Get(language, app.Paused ? "resume" : "pause");
                visibility.Text = L.Get(language, app.Hidden ? "show" : "hide");
            }
            finally { syncing = false; }
        }

        protected override void Dispose(bool disposing)
        {
            // Unsubscribing stops app from calling Sync on a disposed form. The commits save any
            // value still pending from a drag, and the image from app.Preview is detached from the
            // picture box before the base class disposes the controls.
            if (disposing) { app.Changed -= AppChanged; app.CommitSize(); app.CommitOpacity(); preview.Image = null; }
            base.Dispose(disposing);
        }
    }
}
