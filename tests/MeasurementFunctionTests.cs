/*
 * xUnit tests drive MeasurementFunction through Probe, a subclass whose measurement body each test
 * sets and which republishes protected members such as Context, Aborting and ErrorAsserted. xUnit
 * makes a new class instance per test, so each test gets a fresh stub ControlUnit. Tests write
 * commands into it and then call ClearBuffer, which makes the stub execute them. This way error
 * queues, bulky mode and interlock events arise inside Invoke.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using Agilent.B1500.DataModels;
using Agilent.B1500.Instrumentation.Models.AgE5270B.Functions;
using Agilent.B1500.Instrumentation.Models.AgE5270B.Primitives;
using Agilent.B1500.Library.ServiceInterface;
using Stubs;
using Xunit;

public class MeasurementFunctionTests
{
    /// <summary>
    /// A measurement whose body the test gives; it exposes what a subclass sees.
    /// </summary>
    class Probe : MeasurementFunction
    {
        /// <summary>
        /// The default body succeeds without doing anything; tests replace it before Invoke.
        /// </summary>
        public Func<Probe, bool> Body = p => true;
        /// <summary>
        /// Returned by GetErrorMask; null unless a test sets it.
        /// </summary>
        public ErrorCode[] Mask;
        public bool AbortCalled;

        public Probe(ISetupContext context) : base(context) { }
        /// <summary>
        /// Clone goes through this copy constructor; Probe's own Body and Mask fields are not
        /// carried over, so a clone starts with the default body.
        /// </summary>
        Probe(Probe x) : base(x) { }

        public override object Clone() => new Probe(this);
        public override DatumDescriptorSet CollectData() => new DatumDescriptorSet();
        public override void SelectData(DatumDescriptorSet data) { }
        public override DatumDescriptorSet GetData() => new DatumDescriptorSet();

        /// <summary>
        /// new hides the protected members with public ones so test lambdas can read them.
        /// </summary>
        public new ISetupContext Context => base.Context;
        public new bool Aborting => base.Aborting;
        public new bool ErrorAsserted => base.ErrorAsserted;
        public IQualifiedDouble[] Data = { new QualifiedDouble { Value = 1.5 } };
        public int Sink() => SinkData(Data);
        public int SinkBulky() => SinkBulkyData(new[] { Data }, true);
        public IDisposable BulkyXfer() => BulkyXferMode.Create(Context.Cuio);

        protected override bool InvokeMeasurement() => Body(this);
        protected override void AbortMeasurement() => AbortCalled = true;
        protected override ErrorCode[] GetErrorMask() => Mask;
    }

    readonly ControlUnit m_unit = new ControlUnit();

    /// <summary>
    /// Join waits for the thread, so result holds the function's value when it is returned.
    /// </summary>
    static T OnOtherThread<T>(Func<T> function)
    {
        T result = default;
        Thread thread = new Thread(() => result = function());
        thread.Start();
        thread.Join();
        return result;
    }

    [Fact]
    public void MeasureReturnsResultAndSinksDataAfterQueueReset()
    {
        Probe probe = new Probe(m_unit);
        IQualifiedDouble[] sunk = null;
        probe.SetDataSinker(buffer => { sunk = buffer; return buffer.Length; });
        probe.Body = p => { p.Sink(); return false; };
        // Queued before the run. The test expects it to be dropped: the stub would turn an
        // executed BAD into error 100, which the next test expects Invoke to throw on.
        m_unit.Write("BAD");

        Assert.False(probe.Invoke());
        Assert.Equal(1.5, Assert.Single(sunk).Value);
    }

    [Fact]
    public void InstrumentErrorIsAssertedAndThrownUnlessMasked()
    {
        bool asserted = false;
        Probe probe = new Probe(m_unit);
        // ClearBuffer makes the stub execute BAD, which queues error 100 and, being unmasked,
        // raises ErrorOccurred; ErrorAsserted is read straight after.
        probe.Body = p => { m_unit.Write("BAD"); m_unit.ClearBuffer(); asserted = p.ErrorAsserted; return true; };

        Assert.Throws<InvalidOperationException>(() => probe.Invoke());
        Assert.True(asserted);

        probe.Mask = new[] { ErrorCode.UndefinedCommand };
        Assert.True(probe.Invoke());
    }

    [Fact]
    public void MaskSetDuringRunDoesNotOutliveIt()
    {
        bool asserted = true;
        Probe probe = new Probe(m_unit) { Mask = new[] { ErrorCode.UndefinedCommand } };
        // EMASK 100 runs before BAD in the same ClearBuffer, so the stub raises no ErrorOccurred.
        probe.Body = p => { m_unit.Write("EMASK 100"); m_unit.Write("BAD"); m_unit.ClearBuffer(); asserted = p.ErrorAsserted; return true; };
        probe.Invoke();
        Assert.False(asserted);

        // No EMASK this time. The stub keeps its mask until another EMASK, so asserted being true
        // requires Invoke to reset the mask between runs.
        probe.Body = p => { m_unit.Write("BAD"); m_unit.ClearBuffer(); asserted = p.ErrorAsserted; return true; };
        probe.Invoke();
        Assert.True(asserted);
    }

    [Fact]
    public void InterlockOpenedDuringRunThrowsOnlyForThatRun()
    {
        Probe probe = new Probe(m_unit);
        // OpenInterlock raises InterlockOpened synchronously, while the body is running.
        probe.Body = p => { m_unit.OpenInterlock(); return true; };
        Assert.Throws<InterlockOpenException>(() => probe.Invoke());

        probe.Body = p => true;
        // The second run passing means the interlock from the first run must not carry over.
        Assert.True(probe.Invoke());
    }

    [Fact]
    public void RunningSeenFromOtherThreadAndReadingItBlocksNoRun()
    {
        bool running = false;
        Probe probe = new Probe(m_unit);
        Assert.False(probe.Running);
        // Running is read on another thread while this run is still inside the body; the test
        // expects it true and expects the read not to block.
        probe.Body = p => { running = OnOtherThread(() => p.Running); return false; };

        // Invoke itself runs on a second thread, so the read happens on a third.
        Assert.False(OnOtherThread(probe.Invoke));
        Assert.True(running);
    }

    [Fact]
    public void BulkyTransferIsOnOnlyInsideItsBlock()
    {
        bool inside = false;
        Probe probe = new Probe(m_unit);
        probe.Body = p =>
        {
            using (p.BulkyXfer())
            {
                // The stub executes queued commands only on ClearBuffer or Read. It accepts BULK
                // only once EXT 1 has set extended mode, so inside being true shows both were sent
                // in order.
                m_unit.ClearBuffer();
                inside = m_unit.Bulky;
            }
            return true;
        };

        Assert.True(probe.Invoke());
        Assert.True(inside);
        // No ClearBuffer follows the block, so the command switching bulky off must have been
        // executed by the time Invoke returns.
        Assert.False(m_unit.Bulky);
    }

    [Fact]
    public void AbortDuringRunSetsAbortingAndAbortsMeasurement()
    {
        Probe probe = new Probe(m_unit);
        // Abort is called from inside the body, and the run returns the Aborting value the body
        // then sees.
        probe.Body = p => { p.Abort(); return p.Aborting; };

        Assert.True(probe.Invoke());
        Assert.True(probe.AbortCalled);
    }

    [Fact]
    public void SinkersGiveTheirCountAndNullRestoresFallbacks()
    {
        Probe probe = new Probe(m_unit);
        probe.SetDataSinker(buffer => buffer.Length + 1);
        probe.SetBulkyDataSinker((buffer, flushing) => flushing ? buffer.Length + 2 : 0);
        // Data holds one element, so the sinker gives 1 + 1 = 2; the bulky sinker gets a one-row
        // array with flushing true, 1 + 2 = 3.
        Assert.Equal(2, probe.Sink());
        Assert.Equal(3, probe.SinkBulky());

        probe.SetDataSinker(null);
        probe.SetBulkyDataSinker(null);
        // With both sinkers set to null, sinking is expected to fall back to returning 0.
        Assert.Equal(0, probe.Sink());
        Assert.Equal(0, probe.SinkBulky());
    }

    [Fact]
    public void PresetChangesContextAndRejectsNull()
    {
        // Built on a different unit so Preset's effect on Context is visible.
        Probe probe = new Probe(new ControlUnit());
        probe.Preset(m_unit);

        Assert.Same(m_unit, probe.Context);
        Assert.Throws<ArgumentNullException>(() => probe.Preset(null));
    }

    [Fact]
    public void CloneSharesContextNotSinkersAndBindingSurvivesXml()
    {
        Probe probe = new Probe(m_unit);
        probe.SetDataSinker(buffer => 7);
        Probe clone = (Probe)probe.Clone();

        Assert.Same(m_unit, clone.Context);
        // The clone's sink gives 0, not 7, so sinkers are expected not to be copied.
        Assert.Equal(0, clone.Sink());

        XmlSerializer serializer = new XmlSerializer(typeof(MeasurementFunction.Binding));
        StringWriter xml = new StringWriter();
        serializer.Serialize(xml, new MeasurementFunction.Binding(clone).Clone());
        MeasurementFunction.Binding binding = (MeasurementFunction.Binding)serializer.Deserialize(new StringReader(xml.ToString()));
        // Only the cloned binding is serialized, so the deserialized copy must find the same clone
        // object again rather than build a new one.
        Assert.Same(clone, binding.Bound);
    }

    [Fact]
    public void SaveLeavesModuleUpdateProtected()
    {
        Probe probe = new Probe(m_unit);
        // Probe sets no properties itself, so the flag must come from Save.
        probe.Save();

        Assert.True(probe.Properties.HasFlag(ModuleProperties.UpdateProtected));
    }
}
