/*
 * Decides where data files live and reads and writes them. Root is chosen on first access: a
 * "data" folder beside the assembly if a probe file can be created and deleted there, otherwise a
 * folder under LocalApplicationData. That choice is cached for the rest of the process. File
 * builds paths under Root. WriteAtomic and ReadAllOrEmpty swallow I/O exceptions, so callers get
 * either the work done or no effect and empty text.
 */
using System;
using System.IO;
using System.Text;

namespace PcLoadNavigator
{
    /// <summary>保存先。EXE の隣に書ければそこ (ポータブル)、書けなければ LocalAppData へ退避する。</summary>
    public static class Storage
    {
        private static string root;

        /// <summary>実行ファイルのフォルダー。</summary>
        public static string AppDir
        {
            get { return Path.GetDirectoryName(typeof(Storage).Assembly.Location); }
        }

        public static string FallbackRoot
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PcLoadNavigator"); }
        }

        public static string Root
        {
            get
            {
                // The result is cached in root, so the probe runs once. Probing creates the data
                // folder as a side effect.
                if (root == null) root = CanWrite(Path.Combine(AppDir, "data")) ? Path.Combine(AppDir, "data") : FallbackRoot;
                return root;
            }
        }

        public static bool IsPortable
        {
            // The comparison ignores case, since Windows paths do.
            get { return !string.Equals(Root, FallbackRoot, StringComparison.OrdinalIgnoreCase); }
        }

        // 試しに 1 つ書いて消せるかで判定する
        private static bool CanWrite(string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                string probe = Path.Combine(folder, ".write-test");
                System.IO.File.WriteAllText(probe, string.Empty);
                System.IO.File.Delete(probe);
                return true;
            }
            catch (Exception) { return false; }
        }

        public static void EnsureRoot()
        {
            // A failure is ignored; later writes create the folder again through WriteAtomic.
            try { Directory.CreateDirectory(Root); }
            catch (Exception) { }
        }

        public static string File(string name)
        {
            return Path.Combine(Root, name);
        }

        /// <summary>別名へ全部書いてから置き換える。途中で落ちても元のファイルは壊れない。</summary>
        public static void WriteAtomic(string path, string text)
        {
            // Any failure is swallowed, so a caller cannot tell whether the write happened.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The temporary file sits beside the target, so Replace or Move stays on the same
                // volume.
                string temp = path + ".tmp";
                // UTF-8 without a byte order mark; ReadAllOrEmpty reads UTF-8 either way.
                System.IO.File.WriteAllText(temp, text, new UTF8Encoding(false));
                // File.Replace needs an existing destination, so a first write uses Move instead.
                if (System.IO.File.Exists(path)) System.IO.File.Replace(temp, path, null);
                else System.IO.File.Move(temp, path);
            }
            catch (Exception) { }
        }

        public static string ReadAllOrEmpty(string path)
        {
            // A missing file or a read error gives an empty string, which the Load methods treat
            // as "no saved data".
            try { return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path, Encoding.UTF8) : string.Empty; }
            catch (Exception) { return string.Empty; }
        }
    }
}
