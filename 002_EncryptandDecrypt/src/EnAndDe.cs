/*
 * Encrypts the root element of an XML file and saves the result, and decrypts such a file back
 * into indented XML text. Both methods build a Rijndael key from the Unicode bytes of the keywords
 * string, so the same string must be passed to both. They share no state. Decrypt returns null on
 * any failure.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;
using System.Xml;

namespace EncryptandDecrypt
{
    public class EnAndDe
    {
        //加密
        public static void Encrypt(String filename,String savename ,String keywords )
        {
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.XmlResolver = null;
            xmldoc.Load(filename);

            RijndaelManaged Key = new RijndaelManaged();
            // Unicode here is UTF-16, two bytes per character, so the keywords must be 8, 12 or 16
            // characters to give a 128, 192 or 256-bit key; any other length makes the Key setter
            // throw.
            byte[] keys = System.Text.Encoding.Unicode.GetBytes(keywords);
            Key.Key = keys;

            string xmlname = xmldoc.DocumentElement.Name;
            // Document order starts at the root, so the first element with the root's name is the
            // root itself.
            XmlElement xmle = xmldoc.GetElementsByTagName(xmlname)[0] as XmlElement;
            EncryptedXml exml = new EncryptedXml();
            // With false the whole element, tags included, is encrypted, which matches the false
            // passed to ReplaceElement below.
            byte[] encrypted = exml.EncryptData(xmle, Key, false);

            EncryptedData data = new EncryptedData();
            data.Type = EncryptedXml.XmlEncElementUrl;
            string encryptionMethod = null;
            if (Key != null)
            {
                // The key size follows from the key length, for example "abcdefgh" gives 16 bytes,
                // 128 bits and the AES-128 URI.
                switch (Key.KeySize)
                {
                    case 128:
                        encryptionMethod = EncryptedXml.XmlEncAES128Url;
                        break;
                    case 192:
                        encryptionMethod = EncryptedXml.XmlEncAES192Url;
                        break;
                    case 256:
                        encryptionMethod = EncryptedXml.XmlEncAES256Url;
                        break;
                }
            }

            data.EncryptionMethod = new System.Security.Cryptography.Xml.EncryptionMethod(encryptionMethod);
            data.CipherData.CipherValue = encrypted;

            EncryptedXml.ReplaceElement(xmle, data, false);
            xmldoc.Save(savename);
        }
        //解密
        public static string Decrypt(string filename,string keywords)
        {
            try
            {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.XmlResolver = null;
                xmldoc.Load(filename);

                // Only the first EncryptedData element is decrypted; if there is none, LoadXml
                // gets null and throws.
                XmlElement encryptedElement = xmldoc.GetElementsByTagName("EncryptedData")[0] as XmlElement;

                EncryptedData data = new EncryptedData();
                data.LoadXml(encryptedElement);
                EncryptedXml exml = new EncryptedXml();
             
                RijndaelManaged Key = new RijndaelManaged();
                byte[] keys = System.Text.Encoding.Unicode.GetBytes(keywords);
                Key.Key = keys;
                byte[] g = exml.DecryptData(data, Key);
                exml.ReplaceData(encryptedElement, g);
                
                string str1 = xmldoc.InnerXml;
                //换行
                string[] string1 = System.Text.RegularExpressions.Regex.Split(str1, "<", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                StringBuilder str = new StringBuilder();
                for (int i = 0; i < string1.Length; i++)
                {
                    str.Append(string1[i]);
                    if (i == 0)
                        str.Append('<');
                    else if (i != string1.Length - 1)
                        str.Append("\n           <");
                }
                return  str.ToString();
            }
            catch (Exception)
            {
                return null;
            }        
        }
    }
}
