// Stand-in for the host program's framework (DRAVALIN.CommonUtility, DRAVALIN.Diagnostics,
// DRAVALIN.CommonTypeUtility): only the members that the plug-in uses.
using System;
using System.Windows.Forms;

namespace DRAVALIN.CommonUtility
{
    public interface iSetupForm
    {
        void Hide();
        void Show(IWin32Window owner);
        DialogResult ShowDialog(IWin32Window owner);
    }

    public static class Win32Warpper
    {
        /// <summary>Copies count bytes from src to dest.</summary>
        public static unsafe void CopyMemory(IntPtr dest, IntPtr src, ulong count)
        {
            Buffer.MemoryCopy(src.ToPointer(), dest.ToPointer(), count, count);
        }
    }
}

namespace DRAVALIN.Diagnostics
{
    public class UtException : Exception
    {
        public UtException(string message) : base(message) { }
    }

    /// <summary>Writes each reported error or warning to standard error.</summary>
    public class UtLogHandler
    {
        private static readonly UtLogHandler s_Instance = new UtLogHandler();

        public static UtLogHandler Instance() { return s_Instance; }

        public void HandleError(UtException exception)
        {
            Console.Error.WriteLine("Error: " + exception.Message);
        }

        public void HandleWarning(UtException exception)
        {
            Console.Error.WriteLine("Warning: " + exception.Message);
        }
    }
}

namespace DRAVALIN.CommonTypeUtility
{
    public class ExVariant { }
}
