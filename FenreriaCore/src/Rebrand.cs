namespace Fenreria.Core {
    /// <summary>Troca de nome antiga → nova: acerta arquivos e atalhos já existentes.</summary>
    public static class Rebrand {
        public const string OldName = "Tech Premium Tuner", OldId = "TechPremiumTuner", NewName = "OverFPS";
        public static bool MoveDir(string oldDir, string newDir) {
            try {
                // Never merges. If the new folder already exists, the old one stays where it is.
                if (!Directory.Exists(oldDir) || Directory.Exists(newDir)) return false;
                Directory.Move(oldDir, newDir);
                return true;
            } catch { return false; }
        }
        /// <summary>Pastas antigas que a instalação deixava no lugar do dado e dos vídeos.</summary>
        public static void MigrateFolders(string dataDir) {
            // Trimming matters: "%APPDATA%\OverFPS\" would otherwise yield itself instead of
            // "%APPDATA%".
            string? roaming = Path.GetDirectoryName(dataDir.TrimEnd(Path.DirectorySeparatorChar));
            if (!string.IsNullOrEmpty(roaming)) MoveDir(Path.Combine(roaming, OldId), dataDir);
            foreach (var folder in new[] { Environment.SpecialFolder.MyVideos, Environment.SpecialFolder.MyPictures }) {
                string dir = Environment.GetFolderPath(folder);
                // GetFolderPath returns "" when the folder is not defined; that case is skipped.
                if (dir.Length > 0) MoveDir(Path.Combine(dir, OldName), Path.Combine(dir, NewName));
            }
        }
    }
}
