/*
 * Transforms a string character by character, XORing each low byte with the distance from the end
 * and each high byte with the index, then interns the result.
 */
using System;

public class StringDecoder {
    public StringDecoder() {
    }
    public static string Decode(string input) {
        int rotate = input.Length;
        char[] Chars = new char[rotate];
        for (int i = 0; i < rotate; i++) {
            char cTemp = input[i];
            byte bLo = (byte)(cTemp ^ (rotate - i));
            byte bHi = (byte)((cTemp >> 8) ^ i);
            Chars[i] = (char)((bHi << 8) | bLo);
        }
        string s = new string(Chars);
        return String.Intern(s);
    }

}
