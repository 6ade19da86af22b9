// Stand-in for the instrument's control unit, which this machine lacks. It keeps the command queue,
// answers and error queue as the library sees them and forces volts across a fixed 1 kOhm load.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Agilent.B1500.Instrumentation.Models.AgE5270B.Primitives;
using Agilent.B1500.Instrumentation.Models.AgE5270B.Primitives.ServiceInterface;
using SpaControlUnitIO = Agilent.B1500.Instrumentation.Models.Spa.Primitives.IControlUnitIO;

namespace Stubs
{
    public class ControlUnit : IControlUnitIO, SpaControlUnitIO, ICommandWriter, ISetupContext
    {
        public event EventHandler InterlockOpened;
        public event EventHandler ErrorOccurred;

        public IControlUnitIO Cuio => this;

        public bool Bulky => m_bulky;

        public void Write(string command)
        {
            m_commands.Add(command);
        }

        public void ResetQueue()
        {
            m_commands.Clear();
        }

        public string Read()
        {
            Send();
            return m_answers.Dequeue();
        }

        public void ClearBuffer()
        {
            Send();
            m_answers.Clear();
        }

        public IDisposable LockContext()
        {
            return new Lock(this);
        }

        /// <summary>
        /// As a fixture lid opening would.
        /// </summary>
        public void OpenInterlock()
        {
            InterlockOpened?.Invoke(this, EventArgs.Empty);
        }

        void Send()
        {
            string[] commands = m_commands.ToArray();
            m_commands.Clear();
            foreach (string command in commands)
            {
                Execute(command.Split(' '));
            }
        }

        void Execute(string[] words)
        {
            string args = string.Join(" ", words.Skip(1));
            switch (words[0])
            {
                case "EXT" when args == "1" || args == "0":
                    m_extended = args == "1";
                    return;
                case "BULK" when m_extended && (args == "1" || args == "0"):
                    m_bulky = args == "1";
                    return;
                case "EMASK" when words.Skip(1).All(w => int.TryParse(w, out _)):
                    m_mask = words.Skip(1).Select(w => (ErrorCode)int.Parse(w)).ToList();
                    return;
                case "FORCE" when words.Length == 2 && double.TryParse(args, NumberStyles.Float, CultureInfo.InvariantCulture, out double volts):
                    m_volts = volts;
                    return;
                case "MEAS?" when words.Length == 1:
                    m_answers.Enqueue((m_volts / 1000).ToString(CultureInfo.InvariantCulture));
                    return;
                case "ERR?" when words.Length == 1:
                    m_answers.Enqueue(m_errors.Count == 0 ? "0" : string.Join(",", m_errors.Select(e => (int)e)));
                    m_errors.Clear();
                    return;
            }
            m_errors.Add(ErrorCode.UndefinedCommand);
            if (!m_mask.Contains(ErrorCode.UndefinedCommand))
            {
                ErrorOccurred?.Invoke(this, EventArgs.Empty);
            }
        }

        sealed class Lock : IDisposable
        {
            public Lock(ControlUnit owner)
            {
                Monitor.Enter(m_owner = owner);
            }

            public void Dispose()
            {
                Monitor.Exit(m_owner);
            }

            private readonly ControlUnit m_owner;
        }

        private readonly List<string> m_commands = new List<string>();
        private readonly Queue<string> m_answers = new Queue<string>();
        private readonly List<ErrorCode> m_errors = new List<ErrorCode>();
        private List<ErrorCode> m_mask = new List<ErrorCode>();
        private bool m_extended, m_bulky;
        private double m_volts;
    }
}
