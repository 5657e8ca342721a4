/*
 * Provides helpers that keep no state for hex text and byte order. They turn bytes into hex
 * strings and back, swap bytes inside arrays and 32-bit words, cut strings into fixed-length
 * chunks, and check that text holds only decimal or hex digits. ConverseArray uses ConvertShort
 * for each swap, and the other methods stand alone.
 */
using System;

namespace ProgramUI
{
    public class DataFormat
    {
        /// <summary>
        /// Writes each byte as two uppercase hex digits, high nibble first, so {0x1F, 0xA0} gives
        /// "1FA0". An empty array gives an empty string.
        /// </summary>
        public string ConvertByteArrayToString(byte[] array_byte)
        {
            string retStr = "";
            for (int i = 0; i < array_byte.Length; i++)
            {
                const string a = "0123456789ABCDEF";
                byte t = array_byte[i];
                retStr += a[(t >> 4) & 0x0F];
                retStr += a[t & 0x0F];
            }
            return retStr;
        }

        /// <summary>
        /// 字节序转换
        /// </summary>
        /// <param name="ArrayValue"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public byte[] ConverseArray(byte[] ArrayValue, int type)
        {
            // Works in place and returns the same array. Type 2 swaps each byte pair, turning
            // {1,2,3,4} into {2,1,4,3}. Type 4 reverses each 4-byte group, turning {1,2,3,4} into
            // {4,3,2,1}. Any other type leaves the array unchanged. The length must be a multiple
            // of the group size, or the last group indexes past the end and throws
            // IndexOutOfRangeException.
            int Len = ArrayValue.Length;
            if (type == 2)
            {
                for (int i = 0; i < Len; i += 2)
                {
                    ConvertShort(ref ArrayValue[i], ref ArrayValue[i + 1]);
                }
            }
            else if (type == 4)
            {
                for (int i = 0; i < Len; i += 4)
                {
                    ConvertShort(ref ArrayValue[i], ref ArrayValue[i + 3]);
                    ConvertShort(ref ArrayValue[i + 1], ref ArrayValue[i + 2]);
                }
            }
            return ArrayValue;


        }



        /// <summary>
        /// 将数值转换成字符串
        /// </summary>
        /// <param name="idx"></param>
        /// <returns></returns>
        public string ConvertIntToStr(int idx)
        {
            // Gives lowercase hex with no prefix, for example 255 becomes "ff". Negative values
            // come out in two's complement, so -1 becomes "ffffffff".
            string Hex = System.Convert.ToString(idx, 16);
            return Hex;
        }
        /// <summary>
        /// 交换一个整形的字节序
        /// </summary>
        /// <param name="Value"></param>
        /// <returns></returns>
        public UInt32 ConvertInt(UInt32 Value)
        {
            UInt32 v = Value;

            // Masks each byte and moves it to the mirrored position, which reverses the byte
            // order: 0x12345678 becomes 0x78563412.
            Value = ((v & 0xFF000000) >> 24) |
                     ((v & 0x00FF0000) >> 8) |
                     ((v & 0x0000FF00) << 8) |
                     ((v & 0x000000FF) << 24);
            return Value;
        }
        /// <summary>
        /// 交换高低位
        /// </summary>
        /// <param name="data1"></param>
        /// <param name="data2"></param>
        public void ConvertShort(ref byte data1, ref byte data2)
        {
            // Swaps through a temporary. Because both arguments are ref, the caller's variables or
            // array elements are changed.
            byte dataTemp = 0;
            dataTemp = data1;
            data1 = data2;
            data2 = dataTemp;
        }

        /// <summary>
        /// //将一个字符串转换成hex的字角
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public byte[] GetByteArray(string str)
        {
            int len = str.Length;
            // Each pair of characters becomes one byte, so "1FA0" gives {0x1F, 0xA0}. An odd
            // length makes the last Substring(i, 2) run past the end and throw. Non-hex
            // characters, including the x of a 0x prefix, make byte.Parse throw FormatException.
            byte[] DestArray = new byte[(len + 1) / 2];
            int i = 0, j = 0;
            while (i < str.Length)
            {
                DestArray[j] = byte.Parse(str.Substring(i, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                i = i + 2;
                j++;
            }
            return DestArray;
        }
        /// <summary>
        /// 将一个字符串存在数组里面
        /// </summary>
        /// <param name="str"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        public string[] GetStringArray(string str, int len)
        {
            // Counts chunks by rounding up, so "ABCDE" with len 2 gives 3. A len of 0 throws
            // DivideByZeroException, and an empty string gives an empty array.
            int Num = 0;
            if (str.Length % len == 0)
            {
                Num = str.Length / len;
            }
            else
            {
                Num = str.Length / len + 1;
            }

            string[] ArrayValue = new string[Num];

            int ReservedLen = 0;
            for (int i = 0; i < Num; i++)
            {

                // Only the last chunk can be short. For "ABCDE" with len 2, the third pass finds 4
                // + 2 > 5, shrinks len to 1 and takes "E".
                if ((ReservedLen + len) > str.Length)
                {
                    len = str.Length - ReservedLen;
                }
                ArrayValue[i] = str.Substring(ReservedLen, len);
                ReservedLen += len;

            }
            return ArrayValue;
        }
        /// <summary>
        /// //将一个八进制转换成16进制
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        public byte[] ConvertIntToHexDecimal(byte[] datas)
        {
            string[] myCVT = new string[datas.Length];
            for (int i = 0; i < datas.Length; i++)
            {
                myCVT[i] = System.Convert.ToString(datas[i], 8);
            }
            return datas;
        }
        /// <summary>
        //将一个字符转换为数字检两
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public bool IsValidChar(string str)
        {
            // True only for a non-empty string of ASCII digits 0-9. A sign, a space or a decimal
            // point makes it false.
            if (str.Length == 0)
            {
                return false;//如果一个字符的长度为0则返回错误
            }
            foreach (char c in str)
            {
                if ((c < '0' || c > '9'))
                {
                    return false; //返回大于0小于9的数字否则返回错误
                }
            }
            return true;
        }
        /// <summary>
        /// //是否为16进制
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public bool IsValidCharHex(string str)
        {
            // The 0x or 0X prefix is removed only when something follows it, so "0x" on its own
            // fails on 'x'. After that only 0-9 and uppercase A-F pass, so "0X1F" is true and
            // "0x1f" is false.
            if (str.Length > 2 && str.Substring(0, 2).ToUpper() == "0X")
            {
                str = str.Substring(2, str.Length - 2);
            }
            if (str.Length == 0)
            {
                return false;
            }
            foreach (char c in str)
            {
                if ((c < '0' || c > '9') && (c < 'A' || c > 'F'))
                {
                    return false; //返回大于0小于9的数字否则返回错误
                }
            }
            return true;
        }
    }
}
