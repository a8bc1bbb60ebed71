/*
 * Turns digits typed one at a time into the form "(555) 555-5555". It also moves the caret past
 * the brackets, space and dash it adds. Any key other than a digit is rejected.
 */
using System;

namespace TMPro
{
	[Serializable]
	public class TMP_PhoneNumberValidator : TMP_InputValidator
	{
        public override char Validate(ref string text, ref int pos, char ch)
        {
            UnityEngine.Debug.Log("Trying to validate...");
            // Allow numbers only
            if (ch < '0' || ch > '9')
                return '\0';
            int length = text.Length;
            // Each pass sets pos, but text changes only on the pass where index equals the current
            // length. The ending pos is therefore the one for the last index, which is min(length,
            // 13). Example: "(55" has length 3. Pass 3 appends "5) ", giving "(555) ", and pos
            // ends at 6.
            for (int index = 0; index < length + 1; ++index)
            {
                switch (index)
                {
                    case 0:
                        if (index == length)
                            text = "(" + ch.ToString();
                        pos = 2;
                        continue;
                    case 1:
                        if (index == length)
                            text += ch.ToString();
                        pos = 2;
                        continue;
                    case 2:
                        if (index == length)
                            text += ch.ToString();
                        pos = 3;
                        continue;
                    case 3:
                        if (index == length)
                            text = text + ch.ToString() + ") ";
                        pos = 6;
                        continue;
                    case 4:
                        // This case covers text of length 4 without the closing bracket. It adds
                        // ") " before the digit so the format still comes out right.
                        if (index == length)
                            text = text + ") " + ch.ToString();
                        pos = 7;
                        continue;
                    case 5:
                        if (index == length)
                            text = text + " " + ch.ToString();
                        pos = 7;
                        continue;
                    case 6:
                        if (index == length)
                            text += ch.ToString();
                        pos = 7;
                        continue;
                    case 7:
                        if (index == length)
                            text += ch.ToString();
                        pos = 8;
                        continue;
                    case 8:
                        if (index == length)
                            text = text + ch.ToString() + "-";
                        pos = 10;
                        continue;
                    case 9:
                        if (index == length)
                            text = text + "-" + ch.ToString();
                        pos = 11;
                        continue;
                    case 10:
                        if (index == length)
                            text += ch.ToString();
                        pos = 11;
                        continue;
                    case 11:
                        if (index == length)
                            text += ch.ToString();
                        pos = 12;
                        continue;
                    case 12:
                        if (index == length)
                            text += ch.ToString();
                        pos = 13;
                        continue;
                    case 13:
                        if (index == length)
                            text += ch.ToString();
                        pos = 14;
                        continue;
                    // From length 14 on, nothing is appended, but pos keeps 14 from case 13, so
                    // the typed digit is still returned.
                    default:
                        continue;
                }
            }
            return ch;
        }
    }
}
