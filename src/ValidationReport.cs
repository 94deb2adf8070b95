/*
 * Collects validation warnings and errors in order. Warn, Error and Absorb return the same report
 * so calls can be chained, and only errors make HasErrors true.
 */
using System.Collections.Generic;

namespace ItemFavoriteFramework
{
    /// <summary>
    /// Warnings and errors collected during validation.
    /// </summary>
    internal class ValidationReport
    {
        internal readonly List<string> Warnings = new List<string>();
        internal readonly List<string> Errors = new List<string>();

        internal bool HasErrors { get { return Errors.Count > 0; } }

        internal ValidationReport Warn(string message)
        {
            Warnings.Add(message);
            return this;
        }

        internal ValidationReport Error(string message)
        {
            Errors.Add(message);
            return this;
        }

        internal ValidationReport Absorb(ValidationReport other)
        {
            // A null report is ignored; otherwise its messages are appended after this report's
            // own.
            if (other == null) { return this; }
            Warnings.AddRange(other.Warnings);
            Errors.AddRange(other.Errors);
            return this;
        }
    }
}
