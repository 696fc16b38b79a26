/*
 * Stores the theme and wallpaper locally, one folder per account, as a settings.ini of key=value
 * lines beside a copied wallpaper file. UseAccount points Root at that folder and reloads it. Load
 * reads the settings file, and Save checks the input, copies the image and rewrites the file.
 * Canvas turns the current Wallpaper, or a bundled image, into the window background brush.
 * LoadImage is the shared decoder, and other methods also call it only to check that a file is a
 * readable image.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalmeRia
{
    public static class AppearancePrefs
    {
        static readonly string BaseRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalmeRiaManager", "appearance");
        static string Root = BaseRoot;
        public static string Theme = "violet";
        public static string Wallpaper = "";

        public static void UseAccount(string id)
        {
            // Guid.Parse makes ids in different formats map to one folder, and it throws for a
            // non-GUID id. An empty id uses the base folder.
            Root = string.IsNullOrEmpty(id) ? BaseRoot : Path.Combine(BaseRoot, Guid.Parse(id).ToString());
            Theme = "violet";
            Wallpaper = "";
            // Load only replaces these defaults with values that pass its checks.
            Load();
        }
        public static void Load()
        {
            try
            {
                string settings = Path.Combine(Root, "settings.ini");
                if (!File.Exists(settings)) return;
                foreach (string line in File.ReadAllLines(settings))
                {
                    // The line is split at the first '=', so a value may itself contain '='.
                    int i = line.IndexOf('=');
                    if (i < 0) continue;
                    string key = line.Substring(0, i), value = line.Substring(i + 1);
                    // An unknown theme is ignored and the default stays.
                    if (key == "theme" && new[] { "violet", "ocean", "emerald" }.Contains(value)) Theme = value;
                    // A stored wallpaper path is kept only if that file still exists.
                    if (key == "wallpaper" && File.Exists(value)) Wallpaper = value;
                }
            }
            catch { Theme = "violet"; Wallpaper = ""; }
        }
        /// <summary>
        /// The theme is checked before any file is touched. An empty or whitespace source clears
        /// the wallpaper.
        /// </summary>
        public static void Save(string theme, string source)
        {
            if (!new[] { "violet", "ocean", "emerald" }.Contains(theme)) throw new Exception("Выберите цветовую тему.");
            Directory.CreateDirectory(Root);
            string wallpaper = "";
            if (!string.IsNullOrWhiteSpace(source))
            {
                string ext = Path.GetExtension(source).ToLowerInvariant();
                if (!new[] { ".png", ".jpg", ".jpeg", ".bmp" }.Contains(ext)) throw new Exception("Выберите изображение PNG, JPG или BMP.");
                FileInfo sourceFile = new FileInfo(source);
                if (!sourceFile.Exists || sourceFile.Length > 12 * 1024 * 1024) throw new Exception("Изображение должно быть меньше 12 МБ.");
                LoadImage(source);
                wallpaper = Path.Combine(Root, "wallpaper" + ext);
                // The copy is skipped when the source already is the stored file, for example when
                // the current wallpaper is saved again.
                if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(wallpaper), StringComparison.OrdinalIgnoreCase))
                    File.Copy(source, wallpaper, true);
            }
            File.WriteAllLines(Path.Combine(Root, "settings.ini"), new[] { "theme=" + theme, "wallpaper=" + wallpaper });
            Theme = theme; Wallpaper = wallpaper;
        }
        /// <summary>
        /// OnLoad reads all pixels during EndInit, so the stream can close when the using block
        /// ends. Freeze lets the bitmap be used from other threads.
        /// </summary>
        internal static BitmapImage LoadImage(string source)
        {
            using (var file = File.OpenRead(source))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = file;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
        }
        /// <summary>
        /// Tries the user wallpaper, then the bundled asset, then a solid dark brush, which is also
        /// used if decoding fails. Opacity is .2 for a user wallpaper and .15 for the default
        /// image.
        /// </summary>
        public static Brush Canvas()
        {
            string file = Wallpaper;
            if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
                file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "club-night-hero.jpg");
            if (!File.Exists(file)) return UI.B("#0A0A0F");
            try
            {
                return new ImageBrush(LoadImage(file))
                {
                    Stretch = Stretch.UniformToFill,
                    AlignmentX = AlignmentX.Right,
                    Opacity = string.IsNullOrWhiteSpace(Wallpaper) ? .15 : .2
                };
            }
            catch { return UI.B("#0A0A0F"); }
        }
    }
}
