/*
 * Runs a voltage sweep from the command line: Main parses each argument as a voltage, builds a
 * Sweep on the stub control unit, attaches a sinker that prints each current, and prints the
 * result of Invoke. For each voltage, the measurement writes FORCE and MEAS?, reads one answer and
 * sinks it as a single datum.
 */
using System;
using System.Globalization;
using System.Linq;
using Agilent.B1500.DataModels;
using Agilent.B1500.Instrumentation.Models.AgE5270B.Functions;
using Agilent.B1500.Instrumentation.Models.AgE5270B.Primitives;
using Agilent.B1500.Instrumentation.Models.AgE5270B.Primitives.ServiceInterface;
using Stubs;

/// <summary>
/// Forces each voltage in turn and hands on the current measured at it.
/// </summary>
class Sweep : MeasurementFunction
{
    public Sweep(ISetupContext context, double[] volts) : base(context)
    {
        m_volts = volts;
    }

    public override object Clone() => new Sweep(Context, m_volts);
    public override DatumDescriptorSet CollectData() => new DatumDescriptorSet { "I" };
    public override void SelectData(DatumDescriptorSet data) { }
    public override DatumDescriptorSet GetData() => CollectData();

    protected override bool InvokeMeasurement()
    {
        ICommandWriter writer = (ICommandWriter)Context.Cuio;
        // TakeWhile tests Aborting before each voltage, so an abort skips the remaining voltages
        // and the method still returns true.
        foreach (double v in m_volts.TakeWhile(v => !Aborting))
        {
            writer.Write("FORCE " + v.ToString(CultureInfo.InvariantCulture));
            writer.Write("MEAS?");
            // With the stub, Read executes the queued FORCE 2 and MEAS?, which answers 2/1000, so
            // 0.002 is sunk and printed.
            double current = double.Parse(Context.Cuio.Read(), CultureInfo.InvariantCulture);
            SinkData(new IQualifiedDouble[] { new QualifiedDouble { Value = current } });
        }
        return true;
    }

    protected override void AbortMeasurement()
    {
    }

    static void Main(string[] args)
    {
        Sweep sweep = new Sweep(new ControlUnit(), args.Select(a => double.Parse(a, CultureInfo.InvariantCulture)).ToArray());
        sweep.SetDataSinker(buffer =>
        {
            foreach (IQualifiedDouble datum in buffer)
            {
                Console.WriteLine(datum.Value.ToString(CultureInfo.InvariantCulture));
            }
            return buffer.Length;
        });
        Console.WriteLine(sweep.Invoke());
    }

    private readonly double[] m_volts;
}
