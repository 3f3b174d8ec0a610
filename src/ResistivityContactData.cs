namespace PrisaDex
{
   using System.Runtime.Serialization;

   using PrisaDex.MLInfrastructure;

   using MCSPlatformCommon.Drivers;

   /// <summary>
   /// Resistivity contact data.
   /// </summary>
   [DataContract(Namespace = "")]
   [Scriptable]
   public sealed class ResistivityContactData
   {
      /// <summary>
      /// The excitations may be null. The flag properties below dereference PositiveExcitation
      /// without a check, so they need it set.
      /// </summary>
      public ResistivityContactData(string contactConfiguration, VoltageCurrent positiveExcitation = null, VoltageCurrent negativeExcitation = null, double resistanceInOhms = 0.0)
      {
         this.ContactConfiguration = contactConfiguration;
         this.PositiveExcitation = positiveExcitation;
         this.NegativeExcitation = negativeExcitation;
         this.ResistanceInOhms = resistanceInOhms;
      }

      /// <summary>
      /// {get} The contact configuration. ex: AR,BS,CT,DU
      /// </summary>
      [DataMember(Order = 1)]
      [Scriptable]
      public string ContactConfiguration { get; private set; }

      /// <summary>
      /// {get} The result of the contact pair in positive mode.
      /// </summary>
      [DataMember(Order = 2)]
      [Scriptable]
      public VoltageCurrent PositiveExcitation { get; private set; }

      /// <summary>
      /// {get} The result of the contact pair in negative mode.
      /// </summary>
      [DataMember(Order = 3, EmitDefaultValue = false)]
      [Scriptable]
      public VoltageCurrent NegativeExcitation { get; private set; }

      /// <summary>
      /// {get} Contact resistance in ohms.
      /// </summary>
      [DataMember(Order = 4)]
      [Scriptable]
      public double ResistanceInOhms { get; private set; }

      /// <summary>
      /// {get} A value indicating whether either positive or negative mode of the contact pair is in compliance.
      /// </summary>
      [Scriptable]
      public bool InCompliance => this.PositiveExcitation.InCompliance || (this.NegativeExcitation?.InCompliance ?? false);

      /// <summary>
      /// {get} A value indicating whether either the positive or negative voltage measurement is overloaded.
      /// </summary>
      [Scriptable]
      public bool VoltageOverload => this.PositiveExcitation.VoltageOverload || (this.NegativeExcitation?.VoltageOverload ?? false);

      /// <summary>
      /// {get} A value indicating whether either the positive or negative current measurement is overloaded.
      /// </summary>
      [Scriptable]
      public bool CurrentOverload => this.PositiveExcitation.CurrentOverload || (this.NegativeExcitation?.CurrentOverload ?? false);
   }
}
