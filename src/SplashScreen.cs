using System;

namespace ZR6ArchiveUpdate
{
    /// <summary>
    /// Only the part of the splash screen that Keypad2Comparer uses: the keypad entry and the text
    /// it is sorted by.
    /// </summary>
    public class SplashScreen
    {
        public class Keypads2
        {
            public String m_sort_string;
        }
    }
}
