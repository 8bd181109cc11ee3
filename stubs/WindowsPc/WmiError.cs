// Part of the Windows PC stand-in: an error WMI answers, with its HRESULT.
using System;

namespace WindowsPc
{
    public class WmiError : Exception
    {
        public const uint INVALID_NAMESPACE = 0x8004100E;
        public const uint INVALID_CLASS = 0x80041010;
        public const uint INVALID_QUERY = 0x80041017;
        public const uint INVALID_METHOD = 0x8004102E;

        public WmiError(uint code, string message) : base(message)
        {
            Code = code;
        }

        public uint Code { get; private set; }
    }
}
