/*
 * Declares the Spa-model contracts: an I/O interface raising ErrorOccurred, the delegates that
 * receive sunk data, and the measurement-function interface covering preset, data selection,
 * sinker setup, invoke and abort.
 */
using System;
using Agilent.B1500.DataModels;
using Agilent.B1500.Instrumentation.Models.AgE5270B.Primitives;

namespace Agilent.B1500.Instrumentation.Models.Spa.Primitives
{
    public interface IControlUnitIO
    {
        event EventHandler ErrorOccurred;
    }
}

namespace Agilent.B1500.Instrumentation.Models.Spa.Functions
{
    /// <summary>
    /// The int returned goes back to the sinking call; the example returns the buffer length.
    /// </summary>
    public delegate int DataSinkingMethod(IQualifiedDouble[] buffer);

    public delegate int BulkyDataSinkingMethod(IQualifiedDouble[][] buffer, bool flushing);

    public interface IMeasurementFunction
    {
        int Var2Count { get; }
        void Preset(ISetupContext context);
        DatumDescriptorSet CollectData();
        void SelectData(DatumDescriptorSet data);
        DatumDescriptorSet GetData();
        void SetDataSinker(DataSinkingMethod dataSinker);
        void SetBulkyDataSinker(BulkyDataSinkingMethod bulkyDataSinker);
        bool Invoke();
        bool InvokeMeasurementFunction();
        void Abort();
    }
}
