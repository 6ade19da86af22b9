/*
 * Declares the control-unit I/O interfaces, a null guard and setup helpers. ExtendedCommandMode
 * writes EXT 1 when built and EXT 0 when disposed, so a using block brackets the mode.
 * ThrowOnError writes ERR?, reads one comma-separated answer and throws on the first nonzero code
 * not in the mask. Both cast the IControlUnitIO to ICommandWriter, so the I/O object must
 * implement both.
 */
using System;
using System.Linq;
using Agilent.B1500.Instrumentation.Models.AgE5270B.Primitives.ServiceInterface;

namespace Agilent.B1500.Instrumentation.Models.AgE5270B.Intrinsics
{
    public static class Throw
    {
        public static void ForNull(object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException();
            }
        }
    }
}

namespace Agilent.B1500.Instrumentation.Models.AgE5270B.Primitives.ServiceInterface
{
    public interface ICommandWriter
    {
        void Write(string command);
        void ResetQueue();
    }
}

namespace Agilent.B1500.Instrumentation.Models.AgE5270B.Primitives
{
    public interface ISetupContext
    {
        IControlUnitIO Cuio { get; }
    }

    public interface IControlUnitIO
    {
        event EventHandler InterlockOpened;
        IDisposable LockContext();
        void ClearBuffer();
        string Read();
    }

    public enum ErrorCode
    {
        NoError = 0,
        UndefinedCommand = 100
    }

    public class InterlockOpenException : Exception
    {
        public InterlockOpenException() : base("The interlock opened during the measurement.") { }
    }

    public static class Setup
    {
        /// <summary>
        /// Construct this in a using block: extended command mode is left when the block exits.
        /// </summary>
        public sealed class ExtendedCommandMode : IDisposable
        {
            public ExtendedCommandMode(IControlUnitIO cuio)
            {
                // An I/O object that is not also an ICommandWriter makes this cast throw
                // InvalidCastException before EXT 1 is written.
                m_writer = (ICommandWriter)cuio;
                m_writer.Write("EXT 1");
            }

            public void Dispose()
            {
                m_writer.Write("EXT 0");
            }

            private readonly ICommandWriter m_writer;
        }

        /// <summary>
        /// Throws on the first queued error that is not masked. A null mask masks nothing.
        /// </summary>
        public static void ThrowOnError(ISetupContext context, ErrorCode[] mask)
        {
            ((ICommandWriter)context.Cuio).Write("ERR?");
            // An answer of 100 gives one code, UndefinedCommand; it is nonzero, so unless 100 is
            // masked this throws "Instrument error 100 (UndefinedCommand)".
            foreach (string answer in context.Cuio.Read().Split(','))
            {
                // A non-numeric field makes int.Parse throw FormatException; an undefined number
                // still casts and shows as the number in the message.
                ErrorCode code = (ErrorCode)int.Parse(answer);
                if (code != ErrorCode.NoError && (mask == null || !mask.Contains(code)))
                {
                    throw new InvalidOperationException("Instrument error " + (int)code + " (" + code + ").");
                }
            }
        }
    }
}
