/*
 * Lists mascot PNG images under the app's assets folder, picks one by name, in order or at random,
 * and loads it into memory. List builds the names that the other methods choose from. PathOf maps
 * a chosen name back to a file. The single legacy image stands in when the folder yields nothing,
 * and I/O failures are swallowed, so callers get an empty list, an empty name or null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace PcLoadNavigator {
    public static class MascotLibrary {
        public static string FolderPath {
            get { return Path.Combine(Path.Combine(Storage.AppDir, "assets"), "mascot"); }
        }

        public static string LegacyPath {
            get { return Path.Combine(Path.Combine(Storage.AppDir, "assets"), "mascot.png"); }
        }

        /// <summary>
        /// Returns file names only, sorted case-insensitively. The legacy name is added only when
        /// the folder is missing, unreadable or has no PNG, and any error ends in an empty array.
        /// </summary>
        public static string[] List() {
            var names = new List<string>();
            try {
                if (Directory.Exists(FolderPath)) {
                    string[] files = Directory.GetFiles(FolderPath, "*.png");
                    Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                    foreach (string f in files) names.Add(Path.GetFileName(f));
                }
            } catch (Exception) { }
            try {
                if (names.Count == 0 && File.Exists(LegacyPath)) names.Add(Path.GetFileName(LegacyPath));
            } catch (Exception) { }
            return names.ToArray();
        }

        /// <summary>
        /// Wraps past the end: with three names and current at index 2 the result is index 0. A
        /// current name not in the list leaves idx at -1, so the first name comes back.
        /// </summary>
        public static string NextAfter(string[] names, string current) {
            if (names == null || names.Length == 0) return string.Empty;
            int idx = -1;
            for (int i = 0; i < names.Length; i++) {
                if (string.Equals(names[i], current, StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
            }
            return names[(idx + 1) % names.Length];
        }

        /// <summary>
        /// Draws at random at most eight times to avoid current, then falls back to the name after
        /// current. A one-entry list returns that entry even when it equals current.
        /// </summary>
        public static string RandomOther(string[] names, string current, Random rng) {
            if (names == null || names.Length == 0) return string.Empty;
            if (names.Length == 1) return names[0];
            if (rng == null) return NextAfter(names, current);
            for (int t = 0; t < 8; t++) {
                string c = names[rng.Next(names.Length)];
                if (!string.Equals(c, current, StringComparison.OrdinalIgnoreCase)) return c;
            }
            return NextAfter(names, current);
        }

        /// <summary>
        /// The mascot folder is tried first; the legacy path is used only when the name equals the
        /// legacy file name and the folder has no file by that name.
        /// </summary>
        public static string PathOf(string fileName) {
            if (string.IsNullOrEmpty(fileName)) return null;
            // パス区切りや ".." や絶対パスを含む指定は拒否し、フォルダ直下の名前だけを許す
            if (fileName.IndexOfAny(new char[] { '\\', '/', ':' }) >= 0) return null;
            string p1 = Path.Combine(FolderPath, fileName);
            if (File.Exists(p1)) return p1;
            if (string.Equals(fileName, Path.GetFileName(LegacyPath), StringComparison.OrdinalIgnoreCase)
                && File.Exists(LegacyPath)) return LegacyPath;
            return null;
        }

        /// <summary>
        /// A preferred name that is not listed, including null, falls back to the first listed
        /// name. resolvedName stays empty whenever null is returned.
        /// </summary>
        public static Image Load(string preferredFile, out string resolvedName) {
            resolvedName = string.Empty;
            string[] names = List();
            if (names.Length == 0) return null;
            string pick = null;
            for (int i = 0; i < names.Length; i++) {
                if (string.Equals(names[i], preferredFile, StringComparison.OrdinalIgnoreCase)) {
                    pick = names[i]; break;
                }
            }
            if (pick == null) pick = names[0];
            string path = PathOf(pick);
            if (path == null) return null;
            Image img = ReadImage(path);
            if (img == null) return null;
            resolvedName = pick;
            return img;
        }

        static Image ReadImage(string path) {
            // ファイルを掴んだまま Image を保持しないよう、メモリに読み込んでから復元する
            try {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    // The MemoryStream stays open because Image.FromStream needs its stream for
                    // the image's lifetime. FileShare.ReadWrite lets the read go ahead while
                    // another program holds the file open for writing.
                    MemoryStream ms = new MemoryStream();
                    byte[] buf = new byte[8192];
                    int r;
                    while ((r = fs.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, r);
                    ms.Position = 0;
                    return Image.FromStream(ms);
                }
            } catch (Exception) { return null; }
        }
    }
}
