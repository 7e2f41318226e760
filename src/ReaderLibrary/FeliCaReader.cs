/*
 * A PC/SC reader that accepts only reader names containing one fixed, case-sensitive substring and
 * can forget the last card ID.
 */
using System;
using ReaderLibrary;
using System.IO.Ports;
using System.Security.Cryptography;

namespace ReaderLibrary
{
    public class FeliCaReader : PCSC
    {
        protected override bool CheckReaderName(string name)
        {            
            return !(name.IndexOf("PaSoRi") == -1);
        }

        public void Refresh()
        {
            previdm = "";
        }
    }
}
