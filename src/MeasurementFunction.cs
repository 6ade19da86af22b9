/*
 * Runs one instrument measurement at a time over the control unit I/O held in a setup context.
 * Invoke locks that I/O and calls InvokeMeasurementFunction. If another thread holds the trigger
 * mutex, that call returns true without measuring. Otherwise it subscribes to error and interlock
 * events, resets the command queue and runs the subclass's InvokeMeasurement between two EMASK
 * writes. Afterwards it unsubscribes, then either throws a recorded interlock exception or checks
 * the instrument for errors. Abort runs under its own mutex, so it can reach the subclass while a
 * measurement holds the trigger mutex.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Serialization;
using Agilent.B1500.DataModels;
using Agilent.B1500.Instrumentation.Models.AgE5270B.Intrinsics;
using Agilent.B1500.Instrumentation.Models.AgE5270B.Primitives;
using Agilent.B1500.Instrumentation.Models.AgE5270B.Primitives.ServiceInterface;
using Agilent.B1500.Instrumentation.Models.Spa.Functions;
using SpaControlUnitIO = Agilent.B1500.Instrumentation.Models.Spa.Primitives.IControlUnitIO;
using Setup = Agilent.B1500.Instrumentation.Models.AgE5270B.Primitives.Setup;

namespace Agilent.B1500.Instrumentation.Models.AgE5270B.Functions
{
    [Library.FunctionModuleAttribute(typeof(Library.ServiceInterface.CodeModule),
                    typeof(Library.ServiceInterface.DataModule),
                    typeof(Library.ServiceInterface.PrivateProfile),
                    ModificationControl = false)]
    [Guid("1A4C6797-4B50-4FCC-8C77-2FF777BFCCEE")]
    [XmlRoot("MeasurementFunction", Namespace = "Agilent.B1500.Instrumentation.Models.AgE5270B.Functions")]
    public abstract class MeasurementFunction : Library.FunctionModule, IMeasurementFunction, ICloneable
    {
        //
        // Constructors
        //

        public abstract object Clone();

        protected MeasurementFunction(ISetupContext context)
        {
            // A null context is rejected here; the copy constructor does not check its argument.
            Throw.ForNull(context);

            m_context = context;
            m_triggerMutex = new Mutex();
            m_abortMutex = new Mutex();
            m_aborting = false;
            m_errorAsserted = false;
            // Sinks start as the static no-op fallbacks, which return 0, so SinkData and
            // SinkBulkyData always have a delegate to call.
            m_dataSinker = Fallback;
            m_bulkyDataSinker = Fallback;
            m_interlockOpen = null;
        }

        /// <summary>
        /// The copy shares the source's context but gets fresh mutexes, cleared flags and fallback
        /// sinks; sinks set on the source are not carried over.
        /// </summary>
        protected MeasurementFunction(MeasurementFunction x)
        {
            m_context = x.m_context;
            m_triggerMutex = new Mutex();
            m_abortMutex = new Mutex();
            m_aborting = false;
            m_errorAsserted = false;
            m_dataSinker = Fallback;
            m_bulkyDataSinker = Fallback;
            m_interlockOpen = null;
        }

        //
        // Property accessors
        //

        public bool Running
        {
            get
            {
                // Mutex ownership is reentrant, so on the thread that is running the measurement
                // this succeeds and Running reads false there.
                if (m_triggerMutex.WaitOne(0, false))
                {
                    m_triggerMutex.ReleaseMutex();
                    return false;
                }
                return true;
            }
        }

        protected ISetupContext Context => m_context;

        protected bool Aborting => m_aborting;

        protected bool ErrorAsserted => m_errorAsserted;

        //
        // IMeasurementFunction implementation
        //

        public virtual int Var2Count => 0;

        public virtual void Preset(ISetupContext context)
        {
            Throw.ForNull(context);
            // Replaces the context used by the next Invoke; null is rejected as in the
            // constructor.
            m_context = context;
        }

        public abstract DatumDescriptorSet CollectData();
        public abstract void SelectData(DatumDescriptorSet data);
        public abstract DatumDescriptorSet GetData();

        public void SetDataSinker(DataSinkingMethod dataSinker)
        {
            // Passing null restores the fallback rather than storing null.
            m_dataSinker = dataSinker ?? new DataSinkingMethod(Fallback);
        }

        public void SetBulkyDataSinker(BulkyDataSinkingMethod bulkyDataSinker)
        {
            m_bulkyDataSinker = bulkyDataSinker ?? new BulkyDataSinkingMethod(Fallback);
        }

        public bool Invoke()
        {
            // The I/O lock is held for the whole measurement; callers that already hold it can
            // call InvokeMeasurementFunction directly.
            using (m_context.Cuio.LockContext())
            {
                return InvokeMeasurementFunction();
            }
        }

        public bool InvokeMeasurementFunction()
        {
            if (m_triggerMutex.WaitOne(0, false))
            {
                try
                {
                    // Results of an earlier run are cleared before the handlers are attached, so
                    // only events from this run are seen.
                    m_interlockOpen = null;
                    m_aborting = false;
                    m_errorAsserted = false;

                    EnableRuntimeErrorHandling();

                    try
                    {
                        ((ICommandWriter)m_context.Cuio).ResetQueue();
                        return InvokeMeasurementMaskingNoError();
                    }
                    finally
                    {
                        // Handlers are detached before the flags are cleared, so a late event
                        // cannot set them again after the reset.
                        DisableRuntimeErrorHandling();
                        m_errorAsserted = false;
                        m_aborting = false;

                        // An exception thrown in this finally replaces any exception already
                        // leaving InvokeMeasurement, and the interlock takes precedence over the
                        // error check.
                        if (m_interlockOpen != null)
                        {
                            throw m_interlockOpen;
                        }

                        AssertNoError();
                    }
                }
                finally
                {
                    // The outer finally releases the mutex even when the inner finally throws.
                    m_triggerMutex.ReleaseMutex();
                }
            }
            // A busy function reports true here, the same as a run whose InvokeMeasurement
            // returned true.
            return true;
        }

        public void Abort()
        {
            // A second concurrent Abort is dropped rather than queued; the trigger mutex is not
            // needed, so this can overlap a running measurement.
            if (m_abortMutex.WaitOne(0, false))
            {
                try
                {
                    m_aborting = true;
                    AbortMeasurement();
                }
                finally
                {
                    m_abortMutex.ReleaseMutex();
                }
            }
        }

        //
        // Helper methods
        //

        protected abstract bool InvokeMeasurement();
        protected abstract void AbortMeasurement();

        protected override void OnSave()
        {
            // The module is marked update-protected before the base class saves it.
            SetProperty(Library.ServiceInterface.ModuleProperties.UpdateProtected);
            base.OnSave();
        }

        protected int SinkData(IQualifiedDouble[] buffer)
        {
            // Returns whatever the installed delegate returns; with the fallback, 0.
            return m_dataSinker(buffer);
        }

        protected int SinkBulkyData(IQualifiedDouble[][] buffer, bool flushing)
        {
            return m_bulkyDataSinker(buffer, flushing);
        }

        [XmlRoot("Binding", Namespace = "Agilent.B1500.Instrumentation.Models.AgE5270B.Functions.MeasurementFunction")]
        public class Binding : Library.ModuleBinding, ICloneable
        {
            public Binding() { }
            public Binding(MeasurementFunction target) : base(target) { }
            /// <summary>
            /// The copy binds to the same module by id rather than by object reference.
            /// </summary>
            protected Binding(Binding x) : base(x.ModuleId) { }
            /// <summary>
            /// Throws InvalidCastException if the bound module is not a MeasurementFunction.
            /// </summary>
            public MeasurementFunction Bound => (MeasurementFunction)FunctionModule;
            public virtual Binding Clone() => new Binding(this);
            object ICloneable.Clone() => Clone();
        }

        protected abstract class XferMode : IDisposable
        {
            protected IControlUnitIO cuio;

            protected XferMode(IControlUnitIO cuio)
            {
                // The field is assigned first and then checked, so a null argument throws after
                // the assignment.
                Throw.ForNull(this.cuio = cuio);
            }

            /// <summary>
            /// Dispose is explicit and runs Restore, so callers use the object in a using block to
            /// undo the mode on exit.
            /// </summary>
            void IDisposable.Dispose()
            {
                Restore();
            }

            protected abstract void Restore();
        }

        protected sealed class NullXferMode : XferMode
        {
            public static XferMode Create(IControlUnitIO cuio) => new NullXferMode(cuio);
            public NullXferMode(IControlUnitIO cuio) : base(cuio) { }

            protected override void Restore()
            {
            }
        }

        protected sealed class BulkyXferMode : XferMode
        {
            public static XferMode Create(IControlUnitIO cuio) => new BulkyXferMode(cuio);

            public BulkyXferMode(IControlUnitIO cuio) : base(cuio)
            {
                // BULK 1 is written inside an extended command mode scope; Restore writes BULK 0
                // the same way to switch back.
                using (new Setup.ExtendedCommandMode(this.cuio))
                {
                    ((ICommandWriter)this.cuio).Write("BULK 1");
                }
            }

            protected override void Restore()
            {
                using (new Setup.ExtendedCommandMode(cuio))
                {
                    ((ICommandWriter)cuio).Write("BULK 0");
                }
            }
        }

        protected virtual ErrorCode[] GetErrorMask()
        {
            // Null passes no mask to Setup.ThrowOnError; subclasses override to supply error
            // codes.
            return null;
        }

        //
        // Non-public methods
        //

        bool InvokeMeasurementMaskingNoError()
        {
            // EMASK is written both before and after the measurement, even when InvokeMeasurement
            // throws.
            MaskNoError();
            try
            {
                return InvokeMeasurement();
            }
            finally
            {
                MaskNoError();
            }
        }

        void EnableRuntimeErrorHandling()
        {
            ((SpaControlUnitIO)m_context.Cuio).ErrorOccurred += new EventHandler(AssertError);
            m_context.Cuio.InterlockOpened += new EventHandler(ReportInterlockOpen);
        }

        void DisableRuntimeErrorHandling()
        {
            m_context.Cuio.InterlockOpened -= new EventHandler(ReportInterlockOpen);
            ((SpaControlUnitIO)m_context.Cuio).ErrorOccurred -= new EventHandler(AssertError);
        }

        void AssertError(object sender, EventArgs args)
        {
            // Only a flag is set; subclasses can read ErrorAsserted during the run, and it is
            // cleared when the run ends.
            m_errorAsserted = true;
        }

        void ReportInterlockOpen(object sender, EventArgs args)
        {
            // The exception is only recorded here and is thrown later by InvokeMeasurementFunction
            // on the invoking thread.
            m_interlockOpen = new InterlockOpenException();
        }

        void MaskNoError()
        {
            ((ICommandWriter)m_context.Cuio).Write("EMASK");
        }

        void AssertNoError()
        {
            // The I/O buffer is cleared before the error query so stale data is not read as the
            // error response.
            m_context.Cuio.ClearBuffer();
            Setup.ThrowOnError(m_context, GetErrorMask());
        }

        private static int Fallback(IQualifiedDouble[] buffer)
        {
            return 0;
        }

        private static int Fallback(IQualifiedDouble[][] buffer, bool flushing)
        {
            return 0;
        }

        //
        // Data members
        //

        private ISetupContext m_context;
        private Mutex m_triggerMutex, m_abortMutex;
        /// <summary>
        /// Volatile because these flags are set from Abort and event handlers and read by the
        /// measuring code.
        /// </summary>
        private volatile bool m_aborting, m_errorAsserted;
        private DataSinkingMethod m_dataSinker;
        private BulkyDataSinkingMethod m_bulkyDataSinker;
        private InterlockOpenException m_interlockOpen;
    }
}
