/*
 * Orders Keypads2 entries by their m_sort_string text, for sorts that take an IComparer.
 */
using System;
using System.Collections.Generic;


namespace ZR6ArchiveUpdate
{
    public class Keypad2Comparer : IComparer<SplashScreen.Keypads2>
    {
        public int Compare(SplashScreen.Keypads2 x, SplashScreen.Keypads2 y)
        {
            String xstr = x.m_sort_string;
            String ystr = y.m_sort_string;

            // Uses a culture-sensitive comparison; a null xstr throws, while a null ystr sorts
            // first.
            return xstr.CompareTo(ystr);
        }
    }
}
