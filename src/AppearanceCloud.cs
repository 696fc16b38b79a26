/*
 * Keeps one account's appearance (a colour theme plus an optional wallpaper) in step with a server
 * row that carries a revision number. Scope binds the local preferences to the signed-in user and
 * clears Ready and Revision. Load fetches the row through an authenticated RPC, and Apply writes
 * it through AppearancePrefs. Save encodes the chosen image as a JPEG data URL, sends it with the
 * last revision seen, and then applies the row the server returns. The shared busy flag stops Load
 * and Save from overlapping, and Save needs a Load that succeeded for the same account first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace ZalmeRia
{
    public static class AppearanceCloud
    {
        /// <summary>
        /// User id that the cached Revision and Ready belong to. Apply drops replies for any other
        /// id.
        /// </summary>
        public static string Account = "";
        /// <summary>
        /// Last server revision that was applied. Save sends it back as p_revision.
        /// </summary>
        public static long Revision;
        /// <summary>
        /// Set only after Apply has stored a row for the current Account. Save refuses to run until
        /// it is set.
        /// </summary>
        public static bool Ready;
        private static bool busy;

        /// <summary>
        /// Does nothing when the user is unchanged, so repeated Loads keep Revision. Otherwise it
        /// resets the sync state and reloads preferences from that user's folder.
        /// </summary>
        public static void Scope(string user)
        {
            if (Account == user) return;
            Account = user;
            Ready = false;
            Revision = 0;
            AppearancePrefs.UseAccount(user);
        }

        /// <summary>
        /// Returns "" when there is no path, which clears the wallpaper. Otherwise it shrinks the
        /// image until the data URL fits in 400000 characters. For a 4000 px wide source the widths
        /// tried are 1920, 1440, 1080, 810 and so on. The loop ends when the width truncates to 0
        /// (1 * 0.75 becomes 0), and then it throws.
        /// </summary>
        public static string Encode(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            var source = new FileInfo(path);
            if (source.Length > 12 * 1024 * 1024) throw new Exception("Изображение должно быть меньше 12 МБ.");
            var image = AppearancePrefs.LoadImage(path);
            // The product is taken as long so that large dimensions cannot overflow int.
            if ((long)image.PixelWidth * image.PixelHeight > 40000000L) throw new Exception("Слишком большое разрешение.");
            for (int width = Math.Min(1920, image.PixelWidth); width >= 1; width = (int)(width * 0.75))
            {
                // The same factor is used on both axes, so the aspect ratio is kept.
                var scaled = new System.Windows.Media.Imaging.TransformedBitmap(image, new System.Windows.Media.ScaleTransform((double)width / image.PixelWidth, (double)width / image.PixelWidth));
                scaled.Freeze();
                var encoder = new JpegBitmapEncoder { QualityLevel = 75 };
                encoder.Frames.Add(BitmapFrame.Create(scaled));
                using (var stream = new MemoryStream())
                {
                    encoder.Save(stream);
                    string data = "data:image/jpeg;base64," + Convert.ToBase64String(stream.ToArray());
                    // This limit matches the one Apply enforces on rows coming in.
                    if (data.Length <= 400000) return data;
                }
            }
            throw new Exception("Выберите другое изображение.");
        }

        /// <summary>
        /// Returns true only when a new state was stored. It returns false for a reply meant for
        /// another account, or for the revision already held once Ready.
        /// </summary>
        private static bool Apply(object raw, string user)
        {
            if (Account != user) return false;
            var row = raw as Dictionary<string, object>;
            if (row == null) throw new Exception("Некорректное оформление.");
            string theme = Convert.ToString(row["theme"]);
            string data = Convert.ToString(row["wallpaper"]);
            long revision = Convert.ToInt64(row["revision"]);
            if (revision < 0 || data.Length > 400000) throw new Exception("Некорректное оформление.");
            if (Ready && revision == Revision) return false;
            string file = "";
            try
            {
                if (data != "")
                {
                    if (!data.StartsWith("data:image/jpeg;base64,")) throw new Exception("Некорректные обои.");
                    // The bytes go to a temp file with a random name so AppearancePrefs.Save can
                    // check and copy them. The .jpg extension passes Save's extension check.
                    file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
                    File.WriteAllBytes(file, Convert.FromBase64String(data.Substring("data:image/jpeg;base64,".Length)));
                    // Decoding here makes invalid image data throw before anything is saved. The
                    // finally block still removes the temp file.
                    AppearancePrefs.LoadImage(file);
                }
                // Save copies the file into the account folder, so that copy stays after the temp
                // file is deleted.
                AppearancePrefs.Save(theme, file);
                Revision = revision;
                Ready = true;
                return true;
            }
            finally { if (file != "" && File.Exists(file)) File.Delete(file); }
        }

        /// <summary>
        /// Returns false without a request when busy, when cloud is null, when not in account mode,
        /// or when there is no refresh token. The user is captured before the await so Apply can
        /// detect an account switch during the call.
        /// </summary>
        public static async Task<bool> Load(CloudAccess cloud)
        {
            if (busy || cloud == null || !cloud.AccountMode || string.IsNullOrEmpty(cloud.State.RefreshToken)) return false;
            string user = cloud.State.UserId;
            Scope(user);
            busy = true;
            try
            {
                object raw = await cloud.AuthenticatedRpc("account_appearance_get", new { });
                return Apply(raw, user);
            }
            finally { busy = false; }
        }

        public static async Task Save(CloudAccess cloud, string theme, string path)
        {
            // Throws unless a Load completed for the user who is signed in now.
            if (busy || !Ready || Account != cloud.State.UserId) throw new Exception("Сначала обновите оформление из аккаунта.");
            string user = Account;
            // The revision from the last applied row is the one sent with this save.
            long expected = Revision;
            busy = true;
            try
            {
                string data = Encode(path);
                object row = await cloud.AuthenticatedRpc("account_appearance_save", new { p_theme = theme, p_wallpaper = data, p_revision = expected });
                // If Scope moved to another account during the await, the reply is discarded with
                // an error.
                if (Account != user) throw new Exception("Аккаунт изменился.");
                // Apply's result is ignored. It adopts the returned row and its revision.
                Apply(row, user);
            }
            finally { busy = false; }
        }
    }
}
