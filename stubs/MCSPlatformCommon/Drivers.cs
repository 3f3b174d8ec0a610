// Stand-in for the host application's SDK (MCSPlatformCommon.Drivers): driver enums, the SCPI error and the SCPI helpers.
using System;
using System.Collections.Generic;

namespace MCSPlatformCommon.Drivers
{
    /// <summary>The kind of instrument a driver's settings belong to.</summary>
    public enum DriverCategory
    {
        GaussMeter,
    }

    /// <summary>The IEEE 488.2 standard event status register (*ESR?).</summary>
    [Flags]
    public enum StandardEventStatusRegister
    {
        None = 0,
    }

    /// <summary>The IEEE 488.2 status byte (*STB?).</summary>
    [Flags]
    public enum StatusRegister
    {
        None = 0,
    }

    /// <summary>The instrument's error queue held errors after a command.</summary>
    public class ScpiErrorException : Exception
    {
        /// <summary>Creates the exception for the <paramref name="errors"/> that followed <paramref name="command"/>.</summary>
        public ScpiErrorException(IList<string> errors, string command)
            : base($"'{command}' caused: {string.Join("; ", errors)}")
        {
        }
    }

    /// <summary>SCPI formatting helpers, as in PrisaDex.MCSPlatformCommon.Drivers.</summary>
    public static class ScpiUtilities
    {
        /// <summary>SCPI boolean: "1" or "0".</summary>
        public static string ToScpi(this bool value) => PrisaDex.MCSPlatformCommon.Drivers.ScpiUtilities.ToScpi(value);

        /// <summary>Script (VB) boolean literal: "True" or "False".</summary>
        public static string ToVb(this bool value) => PrisaDex.MCSPlatformCommon.Drivers.ScpiUtilities.ToVb(value);
    }
}
