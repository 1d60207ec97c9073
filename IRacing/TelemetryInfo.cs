/*
 * Reads variables from one copied telemetry row, using the offset map to find where each
 * variable's bytes sit within it.
 */
using System.Collections.Generic;

namespace IRacing
{
    /// <summary>
    /// The latest row of telemetry.
    /// </summary>
    public class TelemetryInfo
    {
        private readonly IDictionary<string, int> offsets;
        private readonly byte[] row;

        internal TelemetryInfo(IDictionary<string, int> offsets, byte[] row)
        {
            this.offsets = offsets;
            this.row = row;
        }

        /// <summary>
        /// A name missing from the map throws KeyNotFoundException, and any nonzero byte reads as
        /// true.
        /// </summary>
        public TelemetryValue<bool> IsReplayPlaying => new TelemetryValue<bool>(row[offsets["IsReplayPlaying"]] != 0);
    }

    /// <summary>
    /// A telemetry variable's value.
    /// </summary>
    public class TelemetryValue<T>
    {
        internal TelemetryValue(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
