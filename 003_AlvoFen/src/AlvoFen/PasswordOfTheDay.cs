using System;

namespace AlvoFen
{
    /// <summary>
    /// The password of the day as GaldaTor hands it on: "&lt;type&gt;:&lt;password&gt;", the type being
    /// ENGINEERING or MASTER_TECH. Any other text is a NONE password as a whole.
    /// </summary>
    public class PasswordOfTheDay
    {
        public enum PasswordType
        {
            NONE,
            MASTER_TECH,
            ENGINEERING
        }

        public String Password { get; private set; }
        public PasswordType Type { get; private set; }

        public void Initialize(String Pwod)
        {
            Type = PasswordType.NONE;
            Password = Pwod ?? "";

            foreach (PasswordType Level in new PasswordType[] { PasswordType.ENGINEERING, PasswordType.MASTER_TECH })
            {
                string Prefix = Level.ToString() + ":";
                if (Password.StartsWith(Prefix, StringComparison.Ordinal))
                {
                    Type = Level;
                    Password = Password.Substring(Prefix.Length);
                    break;
                }
            }
        }
    }
}
