using System;
using System.Collections.Generic;

namespace CursorCat
{
    /// <summary>
    /// Every text the program shows, in Korean, English, Simplified Chinese and Japanese. Each
    /// entry lists them in the order of Codes. Korean is the default.
    /// </summary>
    internal static class L
    {
        /// <summary>
        /// The position of each code is the index into every Texts entry, so reordering or
        /// inserting a code means reordering every entry to match.
        /// </summary>
        public static readonly string[] Codes = { "ko", "en", "zh", "ja" };
        // Each language's name in its own script, aligned with Codes.
        public static readonly string[] Names = { "한국어", "English", "简体中文", "日本語" };

        /// <summary>
        /// Every entry must hold exactly one string per code. Get indexes by position, so a shorter
        /// array throws IndexOutOfRangeException for the later languages.
        /// </summary>
        private static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
        {
            { "app", new[] { "커서 고양이", "CursorCat", "光标猫", "カーソルねこ" } },
            { "title", new[] { "커서 고양이 설정", "CursorCat settings", "光标猫设置", "カーソルねこの設定" } },
            { "subtitle", new[] { "마우스 포인터를 따라다니는 작은 고양이", "A small cat that follows your mouse pointer", "跟着鼠标指针走的小猫", "マウスポインターについて歩く小さなねこ" } },
            { "trayHint", new[] { "더블클릭하면 설정", "double-click for settings", "双击打开设置", "ダブルクリックで設定" } },
            { "runError", new[] { "고양이를 실행하는 중 문제가 생겼습니다.", "Something went wrong while running the cat.", "运行小猫时出现问题。", "ねこの実行中に問題が発生しました。" } },
            { "welcomeTitle", new[] { "고양이가 왔어요", "Your cat has arrived", "小猫来了", "ねこがやって来ました" } },
            { "welcomeText", new[] { "마우스 포인터를 따라다닙니다. 트레이 아이콘을 더블클릭하면 설정이 열립니다.", "It follows your mouse pointer. Double-click the tray icon to open the settings.", "它会跟着鼠标指针走。双击托盘图标打开设置。", "マウスポインターについて歩きます。トレイアイコンをダブルクリックすると設定が開きます。" } },
            { "saveErrorTitle", new[] { "설정을 저장하지 못했습니다", "Settings were not saved", "设置未能保存", "設定を保存できませんでした" } },
            { "saveErrorText", new[] { "설정 파일을 쓸 수 없습니다. 바뀐 설정은 이번 실행에만 적용됩니다.", "The settings file could not be written. Changes apply to this run only.", "无法写入设置文件。更改只在本次运行中有效。", "設定ファイルを書き込めません。変更は今回の実行中だけ有効です。" } },
            { "open", new[] { "설정 열기", "Open settings", "打开设置", "設定を開く" } },
            { "summon", new[] { "고양이 부르기", "Call the cat here", "把小猫叫过来", "ねこを呼ぶ" } },
            { "cats", new[] { "고양이 고르기", "Choose a cat", "选择小猫", "ねこを選ぶ" } },
            { "chooseCat", new[] { "고양이 고르기", "Choose a cat", "选择小猫", "ねこを選ぶ" } },
            { "orange", new[] { "치즈 고양이", "Orange cat", "橘猫", "茶トラ" } },
            { "black", new[] { "검은 고양이", "Black cat", "黑猫", "黒ねこ" } },
            { "white", new[] { "흰 고양이", "White cat", "白猫", "白ねこ" } },
            { "siamese", new[] { "샴고양이", "Siamese", "暹罗猫", "シャム猫" } },
            { "tabby", new[] { "고등어 고양이", "Tabby", "狸花猫", "キジトラ" } },
            { "select", new[] { "선택", "select", "选择", "選択" } },
            { "selected", new[] { "선택됨", "selected", "已选择", "選択中" } },
            { "notSelected", new[] { "선택 안 됨", "not selected", "未选择", "未選択" } },
            { "resize", new[] { "크기 조절…", "Resize…", "调整大小…", "大きさを変える…" } },
            { "size", new[] { "크기", "Size", "大小", "大きさ" } },
            { "cursor", new[] { "커서", "Pointer", "指针", "ポインター" } },
            { "sizeSlider", new[] { "고양이 크기 슬라이더", "Cat size slider", "小猫大小滑块", "ねこの大きさスライダー" } },
            { "sizeHelp", new[] { "좌우로 드래그해 마우스 커서 대비 크기를 조절합니다. 0.5배부터 8배까지입니다.", "Drag left or right to size the cat against the mouse pointer, from 0.5x to 8x.", "左右拖动,按鼠标指针的大小调整小猫,从 0.5 倍到 8 倍。", "左右にドラッグして、マウスポインターに対する大きさを 0.5 倍から 8 倍まで変えます。" } },
            { "opacity", new[] { "투명도", "Transparency", "透明度", "透明度" } },
            { "opacitySlider", new[] { "고양이 투명도 슬라이더", "Cat transparency slider", "小猫透明度滑块", "ねこの透明度スライダー" } },
            { "opacityHelp", new[] { "좌우로 드래그해 고양이의 투명도를 0%부터 80%까지 조절합니다.", "Drag left or right to set the cat's transparency from 0% to 80%.", "左右拖动,把小猫的透明度设为 0% 到 80%。", "左右にドラッグして、ねこの透明度を 0% から 80% まで変えます。" } },
            { "clear", new[] { "선명하게", "solid", "清晰", "くっきり" } },
            { "soft", new[] { "은은하게", "see-through", "半透明", "うっすら" } },
            { "speed", new[] { "따라오는 속도", "Following speed", "跟随速度", "ついてくる速さ" } },
            { "slow", new[] { "느긋하게", "Leisurely", "慢悠悠", "のんびり" } },
            { "normal", new[] { "사뿐사뿐 · 기본", "Light steps · default", "轻快 · 默认", "てくてく · 標準" } },
            { "fast", new[] { "잰걸음", "Brisk", "快步", "早足" } },
            { "animation", new[] { "걷기 애니메이션", "Walking animation", "行走动画", "歩くアニメーション" } },
            { "language", new[] { "언어", "Language", "语言", "言語" } },
            { "pause", new[] { "잠깐 쉬기", "Take a break", "歇一会儿", "ひと休み" } },
            { "resume", new[] { "다시 따라가기", "Resume following", "继续跟随", "また追いかける" } },
            { "hide", new[] { "숨기기", "Hide", "隐藏", "隠す" } },
            { "trayHide", new[] { "고양이 숨기기", "Hide the cat", "隐藏小猫", "ねこを隠す" } },
            { "show", new[] { "고양이 보이기", "Show the cat", "显示小猫", "ねこを表示" } },
            { "hidden", new[] { "숨어 있음", "hidden", "已隐藏", "隠れています" } },
            { "resting", new[] { "쉬는 중", "resting", "休息中", "休憩中" } },
            { "following", new[] { "포인터를 따라가는 중", "following the pointer", "正在跟随指针", "ポインターを追いかけ中" } },
            { "note", new[] { "트레이 아이콘을 오른쪽 클릭하면 언제든 메뉴가 열립니다. 설정은 바로 저장됩니다.", "Right-click the tray icon for the menu at any time. Settings are saved at once.", "随时右键单击托盘图标即可打开菜单。设置会立即保存。", "トレイアイコンを右クリックすると、いつでもメニューが開きます。設定はすぐに保存されます。" } },
            { "quit", new[] { "종료", "Quit", "退出", "終了" } },
            { "exit", new[] { "고양이 종료하기", "Quit CursorCat", "退出光标猫", "カーソルねこを終了" } }
        };

        /// <summary>
        /// Static initializers run in textual order, so this line must stay below Texts. Placed
        /// above it, Texts would still be null and type initialization would fail. The array is a
        /// snapshot taken once.
        /// </summary>
        public static readonly string[] Keys = new List<string>(Texts.Keys).ToArray();

        /// <summary>
        /// An unknown or null key throws from the dictionary. A null language matches nothing in
        /// Codes, so it gets Korean.
        /// </summary>
        public static string Get(string language, string key)
        {
            // An unknown language falls back to Korean, the first of Codes.
            int index = Math.Max(0, Array.IndexOf(Codes, language));
            // For example, "ja" gives index 3, and "fr" gives -1, which is raised to 0.
            return Texts[key][index];
        }
    }
}
