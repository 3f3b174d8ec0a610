using System.Collections.Generic;

namespace PrisaDex
{
    using PrisaDex.MLInfrastructure;

    
    /// <summary>
    /// Result of one resistivity run; all members are set once in the constructor and never change
    /// afterwards.
    /// </summary>
    public class ResistivityResult
    {
        #region Constructors and Destructors

        /// <summary>
        /// With no arguments this builds an invalid result with an empty guid, zero times and a
        /// null measurement list, so callers must check Valid and null before reading contact data.
        /// </summary>
        public ResistivityResult(
            bool valid = false,
            string guid = "", 
            double actualBlankingTimeInSeconds = 0,
            double actualSamplingTimeInSeconds = 0,
            List<ResistivityContactData> contactConfigurationMeasurements = null)
        {
            Valid = valid;
            Guid = guid;
            ActualBlankingTimeInSeconds = actualBlankingTimeInSeconds;
            ActualSamplingTimeInSeconds = actualSamplingTimeInSeconds;
            // The list is stored as passed, not copied, so later changes to the caller's list show
            // up here.
            ContactConfigurationMeasurements = contactConfigurationMeasurements;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets a value indicating whether the contact confirguration measurements are valid or not.
        /// </summary>
        public bool Valid { get; }

        /// <summary>
        /// Gets a string having the resistance measurement guid.
        /// </summary>
        public string Guid { get; }

        /// <summary>
        /// Gets the actual used Blanking time in seconds.
        /// </summary>
        public double ActualBlankingTimeInSeconds { get; }

        /// <summary>
        /// Gets the actual used sampling time in seconds.
        /// </summary>
        public double ActualSamplingTimeInSeconds { get; }

        /// <summary>
        /// Gets the measurement results of the 1st through 4th van der Pauw contact configurations in 
        /// contact-index order or the 
        /// Left, Front, Right, Back contact configuration measurements in the order
        /// Left, Left-Front, Front, Right-Front, Right, Right-Back, Back, Left-Back order 
        /// when using a Hall bar.
        /// </summary>
        public List<ResistivityContactData> ContactConfigurationMeasurements { get; }

        #endregion
    }
}
