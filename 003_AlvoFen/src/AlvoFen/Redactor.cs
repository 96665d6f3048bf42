using System;

namespace AlvoFen
{
    /// <summary>
    /// Hides a text, such as the password the target echoes back, behind as many '*'.
    /// </summary>
    public class Redactor
    {
        private String _HiddenText;

        /// <summary>
        /// Null or empty hides nothing.
        /// </summary>
        public void Initialize(String HiddenText)
        {
            _HiddenText = HiddenText;
        }

        public String ProcessText(String Text)
        {
            if (String.IsNullOrEmpty(_HiddenText))
            {
                return (Text);
            }

            return (Text.Replace(_HiddenText, new String('*', _HiddenText.Length)));
        }
    }
}
