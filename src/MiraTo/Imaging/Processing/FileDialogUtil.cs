/*
 * Supplies file dialog filter strings for bitmap and JPEG images, read from StringResource, and
 * joins them into one combined image filter. It has only static members, and its private
 * constructor keeps it from being instantiated.
 */
namespace MiraTo.Imaging.Processing {
    /// <summary>
    /// ファイルダイアログユーティリティクラス
    /// </summary>
    public sealed class FileDialogUtil {
        /// <summary>Bmp形式のファイルダイアログフィルタ文字列を取得します</summary>
        public static string BmpFilter {
            get {
                return StringResource.BmpFilter;
            }
        }
        /// <summary>Jpeg形式のファイルダイアログフィルタ文字列を取得します</summary>
        public static string JpegFilter {
            get {
                return StringResource.JpegFilter;
            }
        }
        /// <summary>画像ファイルのファイルダイアログフィルタ文字列を取得します</summary>
        public static string ImageFileFilters {
            get {
                string src      = BmpFilter;
                // The JPEG filter is joined after the bitmap filter, so the bitmap entry comes
                // first in the combined list.
                src             = AppendFilter(src, JpegFilter);
                return src;
            }
        }
        /// <summary>
        /// 指定したファイル種別の文字列を連結し、ファイルダイアログフィルタを作成します
        /// </summary>
        /// <param name="src">追加対象の文字列</param>
        /// <param name="append">追加する種別の文字列</param>
        /// <returns>ファイルダイアログフィルタ文字列</returns>
        private static string AppendFilter(string src, string append) {
            // A null or empty src returns append unchanged, so no leading "|" appears; otherwise
            // src "A" and append "B" give "A|B".
            if (src == null || src.Length == 0) {
                return append;
            } else {
                return src + "|" + append;
            }
        }

        /// <summary>
        /// <para>FileDialogUtilのインスタンスを初期化します。</para>
        /// <para>このクラスは静的メンバのみであるため、常に staticに参照します。</para>
        /// </summary>
        private FileDialogUtil() {
        }
    }
}
