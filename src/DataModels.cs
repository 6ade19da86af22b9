using System.Collections.Generic;

namespace Agilent.B1500.DataModels
{
    public interface IQualifiedDouble
    {
        double Value { get; }
    }

    public class QualifiedDouble : IQualifiedDouble
    {
        public double Value { get; set; }
    }

    /// <summary>
    /// The names of the data a measurement offers.
    /// </summary>
    public class DatumDescriptorSet : HashSet<string>
    {
    }
}
