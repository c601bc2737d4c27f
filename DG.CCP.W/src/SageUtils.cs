/*
 * Static helpers that turn gateway response strings into numeric result codes, non-null messages
 * and charge account types.
 */
using System;

namespace DG.CCP.W
{
	internal static class SageUtils
	{
		/// <summary>
		/// Empty input gives 0, which callers treat as success; "12" gives 12 and non-numeric text
		/// such as "E1" gives 99. Null input throws.
		/// </summary>
		internal static int GetIntFromString(string s)
		{
			int i;
			if (s.Length > 0)
			{
                if (!int.TryParse(s, out i))
                {
					//something else returned.
					i = 99;
				}
			}
			else
			{
				i = 0;
			}

			return i;
		}

		internal static string StringNZ(string s)
		{
			if(s == null)
			{
				return "";
			}
			else
			{
				return s;
			}
		}

        internal static enmChargeAccountType GetChargeMethodTypeID(string s)
        {
            enmChargeAccountType id = enmChargeAccountType.NOTSET;

            // Input is upper-cased, so "d" and "c" match; both map to CHECKING, while "O" and any
            // unknown value give NOTSET. Null input throws.
            switch (s.ToUpper())
            {
                case "3":
                    id = enmChargeAccountType.AMERICANEXPRESS;
                    break;

                case "4":
                    id = enmChargeAccountType.VISA;
                    break;

                case "5":
                    id = enmChargeAccountType.MASTERCARD;
                    break;

                case "6":
                    id = enmChargeAccountType.DISCOVER;
                    break;

                case "7":
                    id = enmChargeAccountType.JCB;
                    break;

                case "D":
                    id = enmChargeAccountType.CHECKING;
                    break;

                case "O":
                    id = enmChargeAccountType.NOTSET;
                    break;

                case "C":
                    id = enmChargeAccountType.CHECKING;
                    break;

                default:
                    id = enmChargeAccountType.NOTSET;
                    break;
            }

            return id;
        }

	}

}
