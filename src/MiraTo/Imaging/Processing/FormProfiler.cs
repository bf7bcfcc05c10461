/*
 * Stores and restores a Windows Forms form's position and size in a profile under one section.
 * LoadParameter reads four keys, passing the caller's values along, and applies them to the form.
 * SaveParameter writes the form's current bounds back under the same keys.
 */
using System.Windows.Forms;

namespace MiraTo.Imaging.Processing
{
    internal class FormProfiler
    {
        #region ===== INI 속성 매핑 =====

        /// <summary>
        /// All four keys share this one section, so every instance using the same profile reads and
        /// writes the same entries.
        /// </summary>
        private const string SEC_NAME = "Dialog";

        private const string KEY_LEFT = "Left";
        private const string KEY_TOP = "Top";
        private const string KEY_WIDTH = "Width";
        private const string KEY_HEIGHT = "Height";

        #endregion ===== INI 속성 매핑 =====

        #region ==================== 변수/속성 ====================

        private MiraTo.Profile.Profile profile = null;
        private Form form = null;

        #endregion ==================== 변수/속성 ====================

        /// <summary>
        /// Neither argument is checked here; a null form or profile only fails once LoadParameter
        /// or SaveParameter runs.
        /// </summary>
        public FormProfiler(MiraTo.Profile.Profile p, Form f)
        {
            this.profile = p;
            this.form = f;
        }

        /// <summary>
        /// 프로파일에서 파라메터를 로딩한다.
        /// </summary>
        public void LoadParameter(int iLeft, int iTop, int iWidth, int iHeight)
        {
            // Each value goes through the Left, Top, Width, Height property setters, so the form
            // moves and resizes once per line.
            this.form.Left = this.profile.GetValue(SEC_NAME, KEY_LEFT, iLeft);
            this.form.Top = this.profile.GetValue(SEC_NAME, KEY_TOP, iTop);
            this.form.Width = this.profile.GetValue(SEC_NAME, KEY_WIDTH, iWidth);
            this.form.Height = this.profile.GetValue(SEC_NAME, KEY_HEIGHT, iHeight);
        }

        /// <summary>
        /// 프로파일에 파라메터를 저장한다.
        /// </summary>
        public void SaveParameter()
        {
            // Uses the same keys LoadParameter reads, so a later load restores these bounds.
            this.profile.SetValue(SEC_NAME, KEY_LEFT, this.form.Left);
            this.profile.SetValue(SEC_NAME, KEY_TOP, this.form.Top);
            this.profile.SetValue(SEC_NAME, KEY_WIDTH, this.form.Width);
            this.profile.SetValue(SEC_NAME, KEY_HEIGHT, this.form.Height);
        }
    }
}
