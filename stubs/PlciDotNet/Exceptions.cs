// Stand-in for Phoenix Contact's PLCI .NET library (PhoenixContact.PlciDotNet) and for a
// soft PLC on this machine: the exceptions that PLCIHandler catches.
namespace PhoenixContact.PlciDotNet.Exception
{
    public class BadAllocPlciException : System.Exception
    {
        public BadAllocPlciException(string message) : base(message) { }
    }

    public class FatalPlciException : System.Exception
    {
        public FatalPlciException(string message) : base(message) { }
    }

    public class RecoverablePlciException : System.Exception
    {
        public RecoverablePlciException(string message) : base(message) { }
    }
}
