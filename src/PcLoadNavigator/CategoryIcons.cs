// カテゴリアイコン読み込み。実行ファイルと同じフォルダの assets\icons\*.png を読み、
// 8 つの主要分類に 1 枚ずつ結び付ける。
using System;
using System.Drawing;
using System.IO;

namespace PcLoadNavigator
{
    public static class CategoryIcons
    {
        // Categorizer の分類順と合わせる。
        // 0..7 = windowsupdate / antivirus / browser / aitools
        //        / aiart / windowsfeature / cloudsync / otherapps
        // FileNameFor / Get は index 範囲外を string.Empty / null と読む。
        private static readonly string[] Keys = new string[]
        {
            "windowsupdate", "antivirus", "browser", "aitools",
            "aiart", "windowsfeature", "cloudsync", "otherapps"
        };

        private static Image[] cache;   // 分類数と同じ長さ。null は未検出

        /// <summary>分類アイコンの格納フォルダ。</summary>
        public static string FolderPath
        {
            get { return Path.Combine(Path.Combine(Storage.AppDir, "assets"), "icons"); }
        }

        /// <summary>分類ごとのファイル名。範囲外は空文字。</summary>
        public static string FileNameFor(int categoryIndex)
        {
            if (categoryIndex < 0 || categoryIndex >= Keys.Length) return string.Empty;
            return Keys[categoryIndex] + ".png";
        }

        /// <summary>分類ごとの画像パス。</summary>
        public static string PathFor(int categoryIndex)
        {
            string name = FileNameFor(categoryIndex);
            // Out-of-range indexes yield an empty path, which LoadFile turns into null.
            return name.Length == 0 ? string.Empty : Path.Combine(FolderPath, name);
        }

        /// <summary>
        /// 8 つの画像を読み、新しいキャッシュへ入れ換えてから旧キャッシュの画像を破棄する。
        /// </summary>
        public static void Reload()
        {
            // The new array is filled completely before it replaces cache, so Get never sees a
            // half-loaded set; a file that fails to load leaves null in its slot.
            Image[] next = new Image[Keys.Length];
            for (int i = 0; i < Keys.Length; i++) next[i] = LoadFile(PathFor(i));
            Image[] previous = cache;
            cache = next;
            // Images handed out by Get before this call are disposed here, so callers must not
            // keep them across a Reload; errors from Dispose are ignored.
            if (previous != null)
            {
                for (int i = 0; i < previous.Length; i++)
                {
                    if (previous[i] == null) continue;
                    try { previous[i].Dispose(); } catch (Exception) { }
                }
            }
        }

        public static Image Get(int categoryIndex)
        {
            // The first call loads all eight images; after that, a missing icon stays null until
            // Reload is called again, because cache is no longer null.
            if (cache == null) Reload();
            return categoryIndex < 0 || categoryIndex >= cache.Length ? null : cache[categoryIndex];
        }

        // 画像ファイルを開いたまま GDI+ に読ませるとファイルがロックされ、
        // アイコンを差し替えられなくなる。
        // ファイルは FileShare.ReadWrite で開き、バイト列としてメモリへ読み込んでから閉じる。
        // メモリ上のストリームは画像が使う間必要なので閉じない。
        internal static Image LoadFile(string path)
        {
            // Returns null for an empty path, a missing file, or any read or decoding failure
            // caught below.
            if (string.IsNullOrEmpty(path)) return null;
            try
            {
                if (!File.Exists(path)) return null;
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    MemoryStream buffer = new MemoryStream();
                    byte[] block = new byte[8192];
                    int got;
                    // Copies in 8192-byte blocks until Read returns 0 at the end of the file.
                    while ((got = fs.Read(block, 0, block.Length)) > 0)
                        buffer.Write(block, 0, got);
                    // Rewinds so that Image.FromStream reads from the first byte.
                    buffer.Position = 0;
                    return Image.FromStream(buffer);
                }
            }
            catch (Exception) { return null; }
        }
    }
}
