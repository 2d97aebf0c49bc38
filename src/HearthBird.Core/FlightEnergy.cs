/*
 * Tracks an energy reserve held between 0 and Maximum that drains while flying and refills
 * otherwise; a saved string seeds it, Step advances it, and Save writes it back as invariant
 * round-trip text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace HearthBird.Core
{
    /// <summary>Pure model of the bird's finite airborne energy reserve.</summary>
    public sealed class FlightEnergy
    {
        public const string SaveKey = "HearthBird.flightEnergy";
        public const string LegacySaveKey = "HearthSort.flightEnergy";
        public const double Maximum = 100.0;
        /// <summary>
        /// A full reserve empties after 15 units of dt in flight, or about 13 when sprinting at
        /// roughly 7.67 per unit; recharge refills it from empty in 60.
        /// </summary>
        public const double Drain = Maximum / 15.0;
        public const double Recharge = Maximum / 60.0;
        public const double SprintDrainMultiplier = 1.15;
        public double Value { get; private set; } = Maximum;
        /// <summary>
        /// Prefers the current key, falls back to the legacy one, and otherwise returns null.
        /// </summary>
        public static string ReadSave(IDictionary<string, string> data) =>
            data.TryGetValue(SaveKey, out var current) ? current :
                (data.TryGetValue(LegacySaveKey, out var legacy) ? legacy : null);

        public FlightEnergy(string saved = null)
        {
            // Unparsable, NaN or infinite input keeps the full default; other values are clamped
            // to range.
            if (double.TryParse(saved, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) &&
                !double.IsNaN(parsed) && !double.IsInfinity(parsed))
                Value = Math.Max(0.0, Math.Min(Maximum, parsed));
        }

        public void Step(double dt, bool flying, bool sprinting)
        {
            if (dt <= 0.0 || double.IsNaN(dt) || double.IsInfinity(dt)) return;
            Value = Math.Max(0.0, Math.Min(Maximum,
                Value + dt * (flying ? -Drain * (sprinting ? SprintDrainMultiplier : 1.0) : Recharge)));
            // Snaps values within 0.00001 of either bound so floating-point residue doesn't leave
            // the reserve a hair off empty or full.
            if (Value < 0.00001) Value = 0.0;
            if (Maximum - Value < 0.00001) Value = Maximum;
        }

        public string Save() => Value.ToString("R", CultureInfo.InvariantCulture);
    }
}
