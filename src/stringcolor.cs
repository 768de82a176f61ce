/*
 * Pairs a status string with its display color. Implicit conversions let plain strings be queued
 * as white text and read back as strings.
 */
using System.Drawing;

namespace JalviLia
{
    struct stringcolor
    {
        public string S;
        public System.Drawing.Color C;

        public stringcolor(string s, System.Drawing.Color c) { S = s; C = c; }
        public static implicit operator stringcolor(string a) { return new stringcolor(a, System.Drawing.Color.White); }
        public static implicit operator string(stringcolor a) { return a.S; }
    }
}
