/*
 * Drives an M91 FastHall controller over SCPI text commands, or a FastHallSimulator when
 * IsSimulated is set; measurement and calibration members check that flag and either call the
 * simulator or go through the Write and Query overrides, which read the instrument error queue
 * after each exchange and throw when it holds errors. Measurements come in three forms: Start
 * methods that only send the setup's command, Get methods that fetch JSON results, and blocking
 * Measure methods that start a run, poll MeasurementRunning every 100 ms until it ends or is
 * cancelled, then fetch results. MeasurementRunning and IsDcHallMeasurementWaiting keep two flags
 * of last-seen state and turn their changes into Idle, Waiting or Measuring status on a monitor
 * pane, so AddToMonitorPane must run before any status-changing call. CancelLongRunningProcesses
 * cancels the token source shared with the blocking waits and resets whichever measurement the
 * instrument reports as running.
 */
using PrisaDex.MLInfrastructure.Communicators;
using PrisaDex.MLInfrastructure.Enums;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Drivers;
using static MCSPlatformCommon.Drivers.ScpiUtilities;
using MCSPlatformCommon.Settings;

namespace PrisaDex
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Globalization;
  using System.Linq;
  using System.Runtime.CompilerServices;
  using System.Threading;

  using PrisaDex.MLInfrastructure;
  using PrisaDex.MLInfrastructure.Interfaces;
  using PrisaDex.MLInfrastructure.Types;

  using MCSPlatformCommon;

  using Newtonsoft.Json;

  /// <summary>
  /// A class to control a PrisaDex M91 FastHall Controller using SCPI commands.
  /// </summary>
  [Scriptable]
  public sealed class M91FastHallDriver : InstrumentDriverBase
  {
    #region Constants

    public const int ScpiFirmwareVersionChange = 2020061800;

    public const string DefaultDriverName = "M91FastHall";

    /// <summary>
    /// Milliseconds between polls in the blocking Measure methods, used as the wait timeout on each
    /// loop pass; also handed to some simulator Start calls.
    /// </summary>
    private const int StatusPollInterval = 100;

    /// <summary>
    /// Period of the monitor pane refresh timer; each tick re-applies CurrentStatus.
    /// </summary>
    private const int RefreshIntervalMilliseconds = 2000;

    /// <summary>
    /// Five running queries joined in one SCPI message; the leading colon on each later part
    /// returns the command path to the root. The reply carries one answer per part, and
    /// MeasurementRunning treats any '1' in it as running, so one round trip covers all five
    /// measurement kinds.
    /// </summary>
    private const string AnyMeasurementRunningQuery =
      "CCheck:RUNNing?;:RESistivity:RUNNing?;:FWIRe:RUNNing?;:FASThall:RUNNing?;:HALl:DC:RUNNing?";

    private const string ContactCheckMeasurementRunningQuery = "CCheck:RUNNing?";

    private const string ResistivityMeasurementRunningQuery = "RESistivity:RUNNing?";

    private const string FourWireMeasurementRunningQuery = "FWIRe:RUNNing?";

    private const string FastHallMeasurementRunningQuery = "FASThall:RUNNing?";

    private const string DcHallMeasurementRunningQuery = "HALl:DC:RUNNing?";

    private const string FourWireMeasurementResultQuery = "FWIRe:RESult:JSON:ALL?";

    private const string ResistivityMeasurementResultQuery = "RESistivity:RESult:JSON:ALL?";

    private const string ContactCheckMeasurementResultQuery = "CCHeck:RESult:JSON:ALL?";

    private const string ContactCheckMeasurementDiagnosticsQuery = "CCHeck:RESult:JSON:DIAG?";

    private const string FastHallMeasurementResultQuery = "FASThall:RESult:JSON:ALL?";

    private const string DcHallMeasurementResultQuery = "HALl:DC:RESult:JSON:ALL?";

    /// <summary>
    /// Read by IsDcHallMeasurementWaiting to learn whether a DC Hall run with field reversal has
    /// paused.
    /// </summary>
    private const string DcHallMeasurementWaitingQuery = "HALl:DC:WAITing?";

    /// <summary>
    /// Resumes a paused DC Hall run; both continue methods send it only after
    /// IsDcHallMeasurementWaiting has returned true.
    /// </summary>
    private const string ContinueDcHallMeasurementCommand = "HALl:DC:CONTinue";

    private const string AnalogInputQuery = "ANALog:INPut:LEVel?";

    private const string AnalogOutputQuery = "ANALog:OUTPut:SETTing?";
    private const string SetAnalogOutputCommand = "ANALog:OUTPut:SETTing";

    private const string DigitalOutputQuery = "DIGital:OSETting?";
    private const string SetDigitalOutputCommand = "DIGital:OSETting";

    private const string DigitalInputQuery = "DIGital:IDATa?";

    private const string ClearErrorsCommand = "SYSTem:ERRor:CLEar";

    private const string AllErrorsQuery = "SYSTem:ERRor:ALL?";

    private const string OptionLicenseQuery = "SYSTem:LICENSE:ALL?";

    /// <summary>
    /// HasHighResistanceOptionInstalled looks for this code as a plain substring of the license
    /// reply.
    /// </summary>
    private const string HighResistanceOptionLicenseCode = "HIGHRES";

    /// <summary>
    /// One reset command per measurement kind; ResetRunningMeasurement sends only the one whose
    /// running query reports true.
    /// </summary>
    private const string ResetFourWireMeasurementCommand = "FWIRe:RESet";

    private const string ResetContactCheckMeasurementCommand = "CCHeck:RESet";

    private const string ResetResistivityMeasurementCommand = "RESistivity:RESet";

    private const string ResetFastHallMeasurementCommand = "FASThall:RESet";

    private const string ResetDcHallMeasurementCommand = "HALl:DC:RESet";

    /// <summary>
    /// The same header is used both ways: with an argument it sets the current measurement range,
    /// and with a trailing question mark it returns a reading.
    /// </summary>
    private const string CalibrationCurrentMeasurementRangeCommand = "CALibration:CURRent:MEASurement:READ";

    private const string CalibrationCurrentMeasurementReadQuery = "CALibration:CURRent:MEASurement:READ?";

    private const string CalibrationMuxCommand = "CALibration:MUX";

    private const string CalibrationVoltageMeasurementRangeCommand = "CALibration:VOLTage:MEASurement:READ";

    private const string CalibrationVoltageMeasurementReadQuery = "CALibration:VOLTage:MEASurement:READ?";

    /// <summary>
    /// Shared by both calibration source methods; its second field is 1 when sent by the current
    /// source method and 0 when sent by the voltage source method.
    /// </summary>
    private const string CalibrationSourceCommand = "CALibration:SOURce";
    /// <summary>
    /// The queried standard event status register.
    /// </summary>
    private const string StandardEventStatusRegisterQuery = "*ESR?";

    /// <summary>
    /// The queried status byte register.
    /// </summary>
    private const string StatusByteRegisterQuery = "*STB?";

    /// <summary>
    /// The queried operation status condition register.
    /// </summary>
    private const string OperationConditionRegisterQuery = "STATus:OPERation:CONDition?";

    /// <summary>
    /// The queried operation status event register.
    /// </summary>
    private const string OperationEventRegisterQuery = "STATus:OPERation:EVENt?";

    /// <summary>
    /// The queried questionable status condition register.
    /// </summary>
    private const string QuestionableConditionRegisterQuery = "STATus:QUEStionable:CONDition?";

    /// <summary>
    /// The queried questionable status event register.
    /// </summary>
    private const string QuestionableEventRegisterQuery = "STATus:QUEStionable:EVENt?";

    /// <summary>
    /// A list of all possible voltage ranges.
    /// </summary>
    public static readonly IReadOnlyList<double> VoltageRanges = new List<double> { 0.01, 0.1, 1, 10 };

    /// <summary>
    /// A list of all possible current ranges.
    /// </summary>
    public static readonly IReadOnlyList<double> CurrentRanges = new List<double> { 1e-6, 1e-5, 1e-4, 1e-3, 1e-2, 1e-1 };

    #endregion

    #region Fields

    /// <summary>
    /// Receives every message from Log, prefixed with the driver and instance names.
    /// </summary>
    private readonly ILoggerFacade platformLogger;

    /// <summary>
    /// Assigned by AddToMonitorPane; UpdateStatus writes to it without a null check, so every
    /// status update needs that call to have run first.
    /// </summary>
    private IMonitorPaneTemplate monitorPaneTemplate;

    /// <summary>
    /// The cancellation token source that can be used to cancel long running processes.
    /// </summary>
    private CancellationTokenSource cancellationTokenSource;

    /// <summary>
    /// Created when a simulated connection opens and set to null on every other change of
    /// Connected; simulated branches dereference it directly.
    /// </summary>
    private FastHallSimulator simulator;

    /// <summary>
    /// Built on first use by SpecialConverters and then reused for every JSON result parse.
    /// </summary>
    private JsonConverter[] specialConverters;

    /// <summary>
    /// Cached firmware version; 0 means not yet read, so FirmwareVersion keeps querying the
    /// instrument until it gets a positive value.
    /// </summary>
    private int firmwareVersion;

    /// <summary>
    /// Last running state seen; MeasurementRunning compares each new reading with it to detect a
    /// start or an end. StartMeasurementStatus sets it to true ahead of the instrument.
    /// </summary>
    private bool measurementStarted;

    /// <summary>
    /// Last DC Hall waiting state seen; decides whether the end of a run shows Waiting or Idle, and
    /// is cleared whenever a measurement starts.
    /// </summary>
    private bool measurementWaiting;

    #endregion

    /// <summary>
    /// Initializes a new instance of the <see cref="M91FastHallDriver"/> class.
    /// </summary>
    /// <param name="communicator">
    /// An ICommunicator object used to communicate with the instrument.
    /// </param>
    /// <param name="platformLogger">
    /// The platform logger.
    /// </param>
    public M91FastHallDriver(ICommunicator communicator, ILoggerFacade platformLogger)
      : base(communicator)
    {
      this.platformLogger = platformLogger;

      Description = "PrisaDex M91 FastHall™ controller";
      // Reports the version of the assembly holding this driver, not the instrument firmware.
      Version = System.Reflection.Assembly.GetAssembly(GetType()).GetName().Version.ToString();
      
      // Default simulated resistivity duration; the other simulated times stay 0 until set.
      this.SimulatedResistivityMeasurementTime = 1000;

      firmwareVersion = 0; // Cache for the FirmwareVersion property
    }

    /// <summary>
    /// The status of the controller.
    /// </summary>
    private enum InstrumentStatus
    {
      /// <summary>
      /// Each Description is the text UpdateStatus puts on the pane; for Measuring the measurement
      /// name is appended after the trailing space, giving for example "Connected, measuring
      /// resistivity".
      /// </summary>
      [Description("Disconnected")]
      Disconnected, [Description("Connected, waiting")]
      Waiting, [Description("Connected, idle")]
      Idle, [Description("Connected, measuring ")]
      Measuring
    }

    #region Properties

    /// <summary>
    /// The driver name to use *TYP? query.
    /// </summary>
    public override string DriverName
    {
      get
      {
        // Also the first part of every Log message.
        return DefaultDriverName;
      }
    }

    /// <summary>
    /// A friendly name for this driver.
    /// </summary>
    public override string FriendlyName
    {
      get
      {
        return "PrisaDex M91 FastHall";
      }
    }

    /// <summary>
    /// Gets a value indicating whether the driver is connected to the instrument.
    /// </summary>
    public override bool Connected
    {
      get
      {
        return base.Connected;
      }

      set
      {
        // Setting the current value again returns here, so the connect and disconnect work below
        // runs only on a real change.
        if (this.Connected == value)
        {
          return;
        }

        base.Connected = value;

        if (this.Connected)
        {
          // In simulation the running checks read this.simulator, which is only created further
          // down, so the reset runs only against a real instrument.
          if (!this.IsSimulated)
          {
            // Reset any measurement in progress to unblock the power supply
            ResetRunningMeasurement();
          }

          // OnConnectedComplete runs before the simulator field is assigned below.
          this.OnConnectedComplete();
        }

        Log(value ? "Connected" : "Disconnected", Category.Debug);

        // A new simulator on each simulated connect starts with fresh state; disconnecting or a
        // real connection drops it.
        if (value && this.IsSimulated)
        {
          this.simulator = new FastHallSimulator();
        }
        else
        {
          this.simulator = null;
        }
      }
    }

    /// <summary>
    /// Null unless the driver is connected in simulation.
    /// </summary>
    public FastHallSimulator Simulator
    {
      get
      {
        return this.simulator;
      }
    }

    /// <summary>
    /// Gets the status from the standard event status register.
    /// </summary>
    [Scriptable]
    public StandardEventStatusRegister StandardEventStatus
    {
      get
      {
        ThrowIfNotConnected();
        // The integer reply is cast straight to the flags enum; bits with no named member stay in
        // the value.
        return (StandardEventStatusRegister)Query<int>(StandardEventStatusRegisterQuery);
      }
    }

    /// <summary>
    /// Gets the instrument status from the status byte register.
    /// </summary>
    [Scriptable]
    public StatusRegister Status
    {
      get
      {
        ThrowIfNotConnected();
        return (StatusRegister)Query<int>(StatusByteRegisterQuery);
      }
    }

    /// <summary>
    /// Gets the instrument status from the operation status condition register.
    /// </summary>
    [Scriptable]
    public OperationStatusRegister OperationStatus
    {
      get
      {
        ThrowIfNotConnected();
        return (OperationStatusRegister)Query<int>(OperationConditionRegisterQuery);
      }
    }

    /// <summary>
    /// Gets the instrument operation status from the operation status event register.
    /// </summary>
    [Scriptable]
    public OperationStatusRegister OperationStatusEvent
    {
      get
      {
        ThrowIfNotConnected();
        // Under SCPI, reading an event register also clears it, so two reads in a row can differ,
        // while the condition registers show the present state.
        return (OperationStatusRegister)Query<int>(OperationEventRegisterQuery);
      }
    }

    /// <summary>
    /// Gets the instrument status from the questionable status condition register.
    /// </summary>
    [Scriptable]
    public QuestionableConditionRegister QuestionableCondition
    {
      get
      {
        ThrowIfNotConnected();
        // Bits combine; for example a reply of 4097 is ComplianceLimit | RSquaredValueOutOfRange,
        // that is 1 + 4096.
        return (QuestionableConditionRegister)Query<int>(QuestionableConditionRegisterQuery);
      }
    }

    /// <summary>
    /// Gets the instrument status from the questionable status event register.
    /// </summary>
    [Scriptable]
    public QuestionableConditionRegister QuestionableConditionEvent
    {
      get
      {
        ThrowIfNotConnected();
        return (QuestionableConditionRegister)Query<int>(QuestionableEventRegisterQuery);
      }
    }

    /// <summary>
    /// Gets a value indicating whether the instrument has the high-resistance option installed.
    /// </summary>
    [Scriptable]
    public bool HasHighResistanceOptionInstalled
    {
      get
      {
        // No connection check here; the test matches the code anywhere in the license reply.
        string optionLicenses = Query(OptionLicenseQuery);
        return optionLicenses.Contains(HighResistanceOptionLicenseCode);
      }
    }

    /// <summary>
    /// Determines whether a measurement is currently in progress and parses it
    /// into a Boolean value. The instrument performs only one measurement
    /// at a time. Therefore, the value is set to true only if one of the
    /// five possible measurements are running. 
    /// </summary>
    [Scriptable]
    public bool MeasurementRunning
    {
      get
      {
        ThrowIfNotConnected();
        bool running;
        // Simulation asks the simulator; the instrument path uses the combined query, where a
        // reply such as 0;0;0;1;0 contains '1' and so counts as running.
        if (IsSimulated)
        {
          running = this.simulator.MeasurementRunning;
        }
        else
        {
          running = Query(AnyMeasurementRunningQuery).Contains("1");
        }

        // Only a change from the last seen state does anything: a rising edge records it and
        // returns at once, a falling edge shows Waiting when a DC Hall run has paused for field
        // reversal, else Idle. Reading this property is therefore how the pane catches up when a
        // run ends, which is why other methods read it and discard the value.
        if (running != this.measurementStarted)
        {
          this.measurementStarted = running;
          if (running)
          {
            return true;
          }
          if (this.measurementWaiting)
          {
            SetStatusWaiting();
          }
          else
          {
            SetStatusIdle();
          }
        }

        return running;
      }
    }

    [Scriptable]
    public bool IsFourWireMeasurementRunning
    {
      get
      {
        ThrowIfNotConnected();
        // Only this running check turns a communication error into a warning and false, so
        // ResetRunningMeasurement can move on to the other kinds when it fails; the other checks
        // let the exception through.
        try
        {
          bool running;
          if (IsSimulated)
          {
            running = this.simulator.IsFourWireMeasurementRunning;
          }
          else
          {
            running = Query(FourWireMeasurementRunningQuery).Contains("1");
          }
          return running;
        }
        catch (InstrumentCommunicationException exception)
        {
          Log($"Error checking four-wire measurement status: {exception}", Category.Warning);
          return false;
        }
      }
    }

    [Scriptable]
    public bool IsContactCheckMeasurementRunning
    {
      get
      {
        ThrowIfNotConnected();
        bool running;
        if (IsSimulated)
        {
          running = this.simulator.IsContactCheckMeasurementRunning;
        }
        else
        {
          running = Query(ContactCheckMeasurementRunningQuery).Contains("1");
        }
        return running;
      }
    }

    [Scriptable]
    public bool IsResistivityMeasurementRunning
    {
      get
      {
        ThrowIfNotConnected();
        bool running;
        if (IsSimulated)
        {
          running = this.simulator.IsResistivityMeasurementRunning;
        }
        else
        {
          running = Query(ResistivityMeasurementRunningQuery).Contains("1");
        }
        return running;
      }
    }

    [Scriptable]
    public bool IsFastHallMeasurementRunning
    {
      get
      {
        ThrowIfNotConnected();
        bool running;
        if (IsSimulated)
        {
          running = this.simulator.IsFastHallMeasurementRunning;
        }
        else
        {
          running = Query(FastHallMeasurementRunningQuery).Contains("1");
        }
        return running;
      }
    }

    [Scriptable]
    public bool IsDcHallMeasurementRunning
    {
      get
      {
        ThrowIfNotConnected();
        bool running;
        if (IsSimulated)
        {
          running = this.simulator.IsDcHallMeasurementRunning;
        }
        else
        {
          running = Query(DcHallMeasurementRunningQuery).Contains("1");
        }
        return running;
      }
    }

    [Scriptable]
    public bool IsDcHallMeasurementWaiting
    {
      get
      {
        ThrowIfNotConnected();
        bool waiting;
        if (IsSimulated)
        {
          waiting = this.simulator.IsDcHallMeasurementWaiting;
        }
        else
        {
          waiting = Query(DcHallMeasurementWaitingQuery).Contains("1");
        }

        // Only a rising edge sets the Waiting status; a falling edge just clears the flag and
        // leaves status to MeasurementRunning.
        if (waiting != this.measurementWaiting)
        {
          this.measurementWaiting = waiting;
          if (waiting)
          {
            SetStatusWaiting();
          }
        }

        return waiting;
      }
    }

    [Scriptable]
    public double AnalogInput
    {
      get
      {
        ThrowIfNotConnected();
        // No IsSimulated branch here; the reply is parsed as a double by Query<T>.
        return Query<double>(AnalogInputQuery);
      }
    }

    [Scriptable]
    public int DigitalOutput
    {
      get
      {
        ThrowIfNotConnected();
        return Query<int>(DigitalOutputQuery);
      }
      set
      {
        // In simulation the value is also stored in the simulated reply table under the read
        // query's text, so a later DigitalOutput read returns it; the cast assumes the first
        // interface settings are SimulatorSettings and throws otherwise. The command is written in
        // both modes.
        if (IsSimulated)
        {
          var simulatorSettings = (SimulatorSettings)Settings.Interfaces[0];
          if (simulatorSettings.SimulatedCommands != null)
          {
            simulatorSettings.SimulatedCommands[DigitalOutputQuery] = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
          }
        }

        Write($"{SetDigitalOutputCommand} {value}");
      }
    }

    [Scriptable]
    public double DigitalInput
    {
      get
      {
        ThrowIfNotConnected();
        return Query<double>(DigitalInputQuery);
      }
    }

    [Scriptable]
    public double AnalogOutput
    {
      get
      {
        ThrowIfNotConnected();
        return Query<double>(AnalogOutputQuery);
      }
      set
      {
        // Same pattern as DigitalOutput; both the stored reply and the command use invariant
        // culture, so 2.5 is sent as "ANALog:OUTPut:SETTing 2.5" on any locale.
        if (IsSimulated)
        {
          var simulatorSettings = (SimulatorSettings)Settings.Interfaces[0];
          if (simulatorSettings.SimulatedCommands != null)
          {
            simulatorSettings.SimulatedCommands[AnalogOutputQuery] = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
          }
        }

        Write($"{SetAnalogOutputCommand} {value.ToString(CultureInfo.InvariantCulture)}");
      }
    }

    /// <summary>
    /// Duration handed to the simulator for resistivity runs; set to 1000 in the constructor.
    /// </summary>
    public int SimulatedResistivityMeasurementTime { get; set; }

    /// <summary>
    /// Set-only from outside; passed to the simulator for contact check optimization runs and 0
    /// unless set. The FastHall and DC Hall times below work the same way.
    /// </summary>
    public int SimulatedContactCheckOptimizationMeasurementTime { private get; set; }

    public int SimulatedFastHallMeasurementTime { private get; set; }

    public int SimulatedDcHallMeasurementTime { private get; set; }

    /// <summary>
    /// Gets the firmware version of the instrument.
    /// </summary>
    [Scriptable]
    public override int FirmwareVersion
    {
      get
      {
        ThrowIfNotConnected();

        // Simulation returns a fixed version and never touches the cache.
        if (IsSimulated)
        {
          return 2019122500;
        }

        // A positive cached value skips the instrument round trip.
        if (firmwareVersion > 0)
        {
          return firmwareVersion;
        }

        // FirmwareVersion goes into every GenerateStartMeasurementCommand call, so the first Start
        // after connecting triggers this read.
        firmwareVersion = GetXipFirmwareVersion();

        return firmwareVersion;
      }
    }

    private JsonConverter[] SpecialConverters
    {
      get
      {
        // Built once on first use; the same two converters go to every result parse in this class.
        return specialConverters ?? (specialConverters = new JsonConverter[]
        {
          new SpecialDoubleJsonConverter(),
          new SpecialIntegerJsonConverter()
        });
      }
    }

    /// <summary>
    /// Gets or sets the most recent status.
    /// </summary>
    private InstrumentStatus CurrentStatus { get; set; }

    #endregion

    #region Methods

    #region Measurements

    [Scriptable]
    public double QueryCalibrationCurrentMeasurementReading(double averagingTime = double.NaN)
    {
      ThrowIfNotConnected();
      if (IsSimulated)
      {
        return simulator.CalibrationCurrentMeasurementReading;
      }

      // NaN means no averaging time, and the plain query is sent; otherwise the time is appended
      // in invariant culture, so 0.5 gives "CALibration:CURRent:MEASurement:READ? 0.5".
      if (double.IsNaN(averagingTime))
      {
        return Query<double>(CalibrationCurrentMeasurementReadQuery);
      }

      return Query<double>($"{CalibrationCurrentMeasurementReadQuery} {averagingTime.ToString(CultureInfo.InvariantCulture)}");
    }

    [Scriptable]
    public double QueryCalibrationVoltageMeasurementReading(double averagingTime = double.NaN)
    {
      ThrowIfNotConnected();
      if (IsSimulated)
      {
        return simulator.CalibrationVoltageMeasurementReading;
      }

      if (double.IsNaN(averagingTime))
      {
        return Query<double>(CalibrationVoltageMeasurementReadQuery);
      }

      return Query<double>($"{CalibrationVoltageMeasurementReadQuery} {averagingTime.ToString(CultureInfo.InvariantCulture)}");
    }

    [Scriptable]
    public double[] QueryCalibrationCurrentAndVoltageMeasurementReading(double averagingTime = double.NaN)
    {
      ThrowIfNotConnected();
      if (IsSimulated)
      {
        return new []{ simulator.CalibrationCurrentMeasurementReading, simulator.CalibrationVoltageMeasurementReading };
      }
      // Empty when averagingTime is NaN, otherwise a space and the invariant number, added to both
      // parts of the message.
      var commandSuffix = double.IsNaN(averagingTime) ? string.Empty : $" {averagingTime.ToString(CultureInfo.InvariantCulture)}";
      // Both reads go in one message; with averagingTime 0.2 it is
      // "CALibration:CURRent:MEASurement:READ? 0.2;:CALibration:VOLTage:MEASurement:READ? 0.2",
      // and splitting the reply on ';' gives current at index 0 and voltage at index 1.
      var command = $"{CalibrationCurrentMeasurementReadQuery}{commandSuffix};:{CalibrationVoltageMeasurementReadQuery}{commandSuffix}";
      var response = Query(command).Split(';');
      // Parsed with invariant culture, so a '.' decimal separator is expected whatever the machine
      // locale.
      return new[] 
      {
        (double) Convert.ChangeType(response[0], typeof(double), CultureInfo.InvariantCulture),
        (double) Convert.ChangeType(response[1], typeof(double), CultureInfo.InvariantCulture)
      };
    }

    [Scriptable]
    public void CalibrationSetCurrentMeasurementRange(M91CurrentMeasureRange range)
    {
      // Neither range setter checks the connection or a running measurement; in simulation the
      // range is only recorded on the simulator.
      if (IsSimulated)
      {
        simulator.CalibrationCurrentMeasurementRange = range;
        return;
      }

      // The enum's integer value is the range code sent.
      Write($"{CalibrationCurrentMeasurementRangeCommand} {(int)range}");
    }

    [Scriptable]
    public void CalibrationSetVoltageMeasurementRange(M91VoltageMeasureRange range)
    {
      if (IsSimulated)
      {
        simulator.CalibrationVoltageMeasurementRange = range;
        return;
      }

      Write($"{CalibrationVoltageMeasurementRangeCommand} {(int)range}");
    }

    [Scriptable]
    public void CalibrationConfigureMux(int excitationPlus, int excitationMinus, int measurementPlus, int measurementMinus)
    {
      ThrowIfNotConnected();
      // Rerouting the mux is refused while any measurement runs.
      ThrowIfMeasureInProgress();

      // Simulation accepts the configuration and does nothing with it.
      if (IsSimulated)
      {
        return;
      }

      Write($"{CalibrationMuxCommand} {excitationPlus},{excitationMinus},{measurementPlus},{measurementMinus}");
    }

    [Scriptable]
    public void CalibrationConfigureCurrentSource(bool enabled, M91CurrentSourceRange range, double amplitude, double complianceVoltage)
    {
      ThrowIfNotConnected();
      ThrowIfMeasureInProgress();

      if (IsSimulated)
      {
        simulator.CalibrationConfigureCurrentSource(enabled, range, amplitude, complianceVoltage);
        return;
      }
      enabled = !enabled;
      // FormattableString.Invariant formats amplitude and compliance with '.' decimals; the
      // literal 1 in the second field is what differs from the voltage source method, which sends
      // 0.
      Write(FormattableString.Invariant($"{CalibrationSourceCommand} {enabled.ToScpi()},{1},{(int)range},{amplitude},{complianceVoltage}"));
    }

    [Scriptable]
    public void CalibrationConfigureVoltageSource(bool enabled, M91VoltageSourceRange range, double amplitude, double complianceCurrent)
    {
      ThrowIfNotConnected();
      ThrowIfMeasureInProgress();

      if (IsSimulated)
      {
        simulator.CalibrationConfigureVoltageSource(enabled, range, amplitude, complianceCurrent);
        return;
      }
      enabled = !enabled;
      Write(FormattableString.Invariant($"{CalibrationSourceCommand} {enabled.ToScpi()},{0},{(int)range},{amplitude},{complianceCurrent}"));
    }

    #endregion Measurements

    /// <summary>
    /// Clears the errors in the queue.
    /// </summary>
    [Scriptable]
    public void ClearErrors()
    {
      this.ThrowIfNotConnected();
      // Uses base.Write rather than the override, so clearing does not trigger another error-queue
      // read.
      base.Write(ClearErrorsCommand);
    }

    /// <summary>
    /// Gets all errors in the queue.
    /// </summary>
    [Scriptable]
    public List<string> GetAllErrors()
    {
      this.ThrowIfNotConnected();

      // base.Query is needed because the Query override calls GetAllErrors, and going through it
      // would recurse.
      var response = base.Query(AllErrorsQuery);

      var parsedResult = new List<string>();
      // An empty queue answers 0,"No error"; that reply, or any reply without a comma, yields an
      // empty list, which Write and Query read as success.
      if (response == "0,\"No error\"" || !response.Contains(","))
      {
        return parsedResult;
      }

      var parsedResponse = CsvParser.ParseCsvLine(response);

      // The parsed fields are taken in pairs of error code and message and rejoined with a comma,
      // so four fields become two list entries.
      for (var i = 0; i < parsedResponse.Length; i += 2)
      {
        parsedResult.Add(parsedResponse[i] + "," + parsedResponse[i + 1]);
      }

      return parsedResult;
    }

    [Scriptable]
    public void ResetRunningMeasurement()
    {
      // Without a connection there is nothing to reset, and no exception is thrown.
      if (!this.Connected)
      {
        return;
      }

      // Kinds are tried in a fixed order and the first one found running is reset, after which the
      // method stops, since the instrument runs one measurement at a time.
      if (this.ResetMeasurement(() => this.IsFourWireMeasurementRunning, ResetFourWireMeasurementCommand))
      {
        return;
      }

      if (this.ResetMeasurement(() => this.IsContactCheckMeasurementRunning, ResetContactCheckMeasurementCommand))
      {
        return;
      }

      if (this.ResetMeasurement(() => this.IsResistivityMeasurementRunning, ResetResistivityMeasurementCommand))
      {
        return;
      }

      if (this.ResetMeasurement(() => this.IsFastHallMeasurementRunning, ResetFastHallMeasurementCommand))
      {
        return;
      }

      this.ResetMeasurement(() => this.IsDcHallMeasurementRunning, ResetDcHallMeasurementCommand);
    }

    /// <summary>
    /// <para>
    /// Sends a command to measure the four-wire resistance and then waits for the
    /// measurement to complete before returning the results.
    /// </para>
    /// </summary>
    /// <param name="setup">
    /// A object specifying the parameters of the four-wire resistance measurement.
    /// </param>
    /// <returns>
    /// The four-wire resistance measurement.
    /// </returns>
    [Scriptable]
    public FourWireMeasurementResult MeasureFourWire(FourWireMeasurementSetup setup)
    {
      // The sampling time comes from setup.Nplc and is set again, to the same value, by
      // MeasureFourWireJson and StartMeasureFourWire.
      setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(setup.Nplc);
      return JsonSerializer<FourWireMeasurementResult>.CreateFromString(MeasureFourWireJson(setup), SpecialConverters);
    }

    [Scriptable]
    public String MeasureFourWireJson(FourWireMeasurementSetup setup)
    {
      ThrowIfNotConnected();
      // Reads MeasurementRunning, so this guard also brings the status up to date before starting.
      ThrowIfMeasureInProgress();

      setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(setup.Nplc);
      // The simulated run completes synchronously and is marked Idle here; no token source is
      // created on this path.
      if (IsSimulated)
      {
        StartMeasurementStatus("four-wire");
        var simulatedResult = this.simulator.MeasureFourWireJson(setup);
        SetStatusIdle();
        return simulatedResult;
      }

      // The token source lives in a field so CancelLongRunningProcesses on another thread can
      // cancel this wait.
      this.cancellationTokenSource = new CancellationTokenSource();
      try
      {
        StartMeasureFourWire(setup);
        // The event is never set, so each Wait is a 100 ms pause that throws
        // OperationCanceledException at once if the token is cancelled.
        var resetEvent = new ManualResetEventSlim();
        do
        {
          resetEvent.Wait(StatusPollInterval, this.cancellationTokenSource.Token);
        } while (this.MeasurementRunning && !this.cancellationTokenSource.IsCancellationRequested);
        // A cancel seen between waits ends the loop without an exception from Wait, so it is
        // raised here; the instrument itself is reset by CancelLongRunningProcesses.
        if (this.cancellationTokenSource.IsCancellationRequested)
        {
          throw new OperationCanceledException();
        }
      }
      finally
      {
        // Clearing the field leaves a later CancelLongRunningProcesses with only the instrument
        // reset to do.
        this.cancellationTokenSource.Dispose();
        this.cancellationTokenSource = null;
      }

      // Reached only after MeasurementRunning reported false, which has already moved the status
      // off Measuring.
      return GetFourWireMeasurementResultsJson();
    }

    /// <summary>
    /// Sends a command to measure the four-wire resistance without waiting
    /// for the measurement to complete. If this method is used, then after the
    /// measurement completes, <see cref="GetFourWireMeasurementResults"/> can
    /// be called to retrieve the results.
    /// </summary>
    /// <param name="setup">
    /// A object specifying the parameters of the four-wire resistance measurement.
    /// </param>
    [Scriptable]
    public void StartMeasureFourWire(FourWireMeasurementSetup setup)
    {
      this.ThrowIfNotConnected();
      ThrowIfMeasureInProgress();
      setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(setup.Nplc);

      // Status changes to Measuring before the command goes out; if the write throws, the next
      // MeasurementRunning read finds nothing running and shows Idle again.
      this.StartMeasurementStatus("four-wire");
      if (this.IsSimulated)
      {
        this.simulator.StartMeasureFourWire(setup);
        return;
      }

      // The setup builds its own command text from FirmwareVersion, which may cost one query on
      // the first call.
      this.Write(setup.GenerateStartMeasurementCommand(FirmwareVersion));
    }

    [Scriptable]
    public FourWireMeasurementResult GetFourWireMeasurementResults()
    {
      this.ThrowIfNotConnected();

      this.Log("Getting four-wire measurement result", Category.Debug);

      if (IsSimulated)
      {
        return this.simulator.GetFourWireMeasurementResults();
      }

      var result = Query(FourWireMeasurementResultQuery);
      var measureResult = PrisaDex.MLInfrastructure.JsonSerializer<FourWireMeasurementResult>.CreateFromString(result, SpecialConverters);
      return measureResult;
    }

    [Scriptable]
    public String GetFourWireMeasurementResultsJson()
    {
      this.ThrowIfNotConnected();

      this.Log("Getting four-wire measurement result", Category.Debug);

      if (IsSimulated)
      {
        return this.simulator.GetFourWireMeasurementResultsJson();
      }

      // Returns the instrument's JSON text unparsed.
      return Query(FourWireMeasurementResultQuery);
    }

    [Scriptable]
    public ResistivityMeasurementResult MeasureResistivity(ResistivityMeasurementSetup setup)
    {
      var result = MeasureResistivityJson(setup);
      return PrisaDex.MLInfrastructure.JsonSerializer<ResistivityMeasurementResult>.CreateFromString(result, SpecialConverters);
    }

    [Scriptable]
    public String MeasureResistivityJson(ResistivityMeasurementSetup setup)
    {
      ThrowIfNotConnected();
      ThrowIfMeasureInProgress();

      setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(setup.Nplc);
      if (IsSimulated)
      {
        try
        {
          // A token source is created in simulation too, so a cancel from another thread can end
          // the simulated run early.
          this.cancellationTokenSource = new CancellationTokenSource();
          this.StartMeasurementStatus("resistivity");
          var result = this.simulator.MeasureResistivityJson(setup, this.cancellationTokenSource.Token, SimulatedResistivityMeasurementTime);
          return result;
        }
        finally
        {
          this.cancellationTokenSource.Dispose();
          this.cancellationTokenSource = null;
          // Idle is set in finally, so a failed or cancelled simulated run does not leave
          // Measuring on the pane.
          this.SetStatusIdle();
        }
      }

      try
      {
        this.cancellationTokenSource = new CancellationTokenSource();
        // StartMeasureResistivity repeats the in-progress check and the sampling time before
        // writing.
        StartMeasureResistivity(setup);
        var resetEvent = new ManualResetEventSlim();
        do
        {
          resetEvent.Wait(StatusPollInterval, this.cancellationTokenSource.Token);
        } while (this.MeasurementRunning && !this.cancellationTokenSource.IsCancellationRequested);
        if (this.cancellationTokenSource.IsCancellationRequested)
        {
          throw new OperationCanceledException();
        }
      }
      finally
      {
        this.cancellationTokenSource.Dispose();
        this.cancellationTokenSource = null;

        // Read only for its side effect: it updates the status from the last running state,
        // including after a cancel.
        _ = this.MeasurementRunning;
      }

      return GetResistivityMeasurementResultsJson();
    }

    /// <summary>
    /// Sends a command to measure the Van der Pauw resistivity without waiting
    /// for the measurement to complete. If this method is used, then after the
    /// measurement completes, <see cref="GetResistivityMeasurementResults"/> can
    /// be called to retrieve the results.
    /// </summary>
    /// <param name="setup">
    /// A object specifying the parameters of the resistivity measurement.
    /// </param>
    [Scriptable]
    public void StartMeasureResistivity(ResistivityMeasurementSetup setup)
    {
      ThrowIfNotConnected();
      ThrowIfMeasureInProgress();

      setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(setup.Nplc);

      StartMeasurementStatus("resistivity");
      if (IsSimulated)
      {
        this.simulator.StartMeasureResistivity(setup, SimulatedResistivityMeasurementTime);
        return;
      }

      Write(setup.GenerateStartMeasurementCommand(FirmwareVersion));
    }

    /// <summary>
    /// Retrieves the results of the most recent Van der Pauw resistivity measurement.
    /// </summary>
    [Scriptable]
    public ResistivityMeasurementResult GetResistivityMeasurementResults()
    {
      var result = GetResistivityMeasurementResultsJson();
      return PrisaDex.MLInfrastructure.JsonSerializer<ResistivityMeasurementResult>.CreateFromString(result, SpecialConverters);
    }

    [Scriptable]
    public String GetResistivityMeasurementResultsJson()
    {
      ThrowIfNotConnected();

      Log("Getting resistivity measurement result", Category.Debug);

      if (IsSimulated)
      {
        // In simulation fetching results also sets Idle; the instrument path leaves status to
        // MeasurementRunning.
        this.SetStatusIdle();
        return simulator.GetResistivityMeasurementResultsJson();
      }

      return Query(ResistivityMeasurementResultQuery);
    }

    [Scriptable]
    public ContactCheckMeasurementResult MeasureContactCheck(ContactCheckMeasurementSetup setup)
    {
      var result = MeasureContactCheckJson(setup);
      return PrisaDex.MLInfrastructure.JsonSerializer<ContactCheckMeasurementResult>.CreateFromString(result, SpecialConverters);
    }

    [Scriptable]
    public String MeasureContactCheckJson(ContactCheckMeasurementSetup setup)
    {
      ThrowIfNotConnected();
      ThrowIfMeasureInProgress();

      // A fixed NPLC of 1 is used for the sampling time here.
      setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(1.0);

      if (IsSimulated)
      {
        try
        {
          this.cancellationTokenSource = new CancellationTokenSource();

          StartMeasurementStatus("contact check");
          // No token is passed to the simulated contact check, so a cancel cannot end it early.
          var result = this.simulator.MeasureContactCheckJson(setup, false, false, false);
          return result;
        }
        finally
        {
          this.cancellationTokenSource.Dispose();
          this.cancellationTokenSource = null;

          this.SetStatusIdle();
        }
      }

      try
      {
        this.cancellationTokenSource = new CancellationTokenSource();
        StartMeasureContactCheck(setup);
        var resetEvent = new ManualResetEventSlim();
        do
        {
          resetEvent.Wait(StatusPollInterval, this.cancellationTokenSource.Token);
        } while (this.MeasurementRunning && !this.cancellationTokenSource.IsCancellationRequested);
        if (this.cancellationTokenSource.IsCancellationRequested)
        {
          throw new OperationCanceledException();
        }
      }
      finally
      {
        this.cancellationTokenSource.Dispose();
        this.cancellationTokenSource = null;

        _ = MeasurementRunning;
      }

      return GetContactCheckMeasurementResultsJson();
    }

    [Scriptable]
    public void StartMeasureContactCheck(ContactCheckMeasurementSetup setup)
    {
      ThrowIfNotConnected();
      ThrowIfMeasureInProgress();

      setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(1.0);

      StartMeasurementStatus("contact check");

      if (IsSimulated)
      {
        this.simulator.StartMeasureContactCheck(setup, StatusPollInterval);
        return;
      }

      this.Write(setup.GenerateStartMeasurementCommand(FirmwareVersion));
    }

    [Scriptable]
    public ContactCheckMeasurementResult MeasureContactCheckOptimization(ContactCheckOptimizationMeasurementSetup setup)
    {
      setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(setup.Nplc);
      return PrisaDex.MLInfrastructure.JsonSerializer<ContactCheckMeasurementResult>.CreateFromString(MeasureContactCheckOptimizationJson(setup), SpecialConverters);
    }

    [Scriptable]
    public ContactCheckMeasurementResult MeasureContactCheckOptimization(
      SpecialDouble maxCurrentInAmps,
      SpecialDouble maxVoltageInVolts,
      SpecialInteger numberOfPoints,
      SpecialDouble desiredMinRSquared)
    {
      var json = MeasureContactCheckOptimizationJson(maxCurrentInAmps, maxVoltageInVolts, numberOfPoints, desiredMinRSquared);
      return PrisaDex.MLInfrastructure.JsonSerializer<ContactCheckMeasurementResult>.CreateFromString(json, SpecialConverters);
    }

    [Scriptable]
    public String MeasureContactCheckOptimizationJson(ContactCheckOptimizationMeasurementSetup setup)
    {
      ThrowIfNotConnected();
      ThrowIfMeasureInProgress();

      setup.SamplingTimeInSeconds = this.GetSamplingTimeInSeconds(setup.Nplc);

      if (IsSimulated)
      {
        try
        {
          this.cancellationTokenSource = new CancellationTokenSource();
          this.StartMeasurementStatus("contact check with optimization");
          var result = this.simulator.MeasureContactCheckOptimizationJson(setup, this.cancellationTokenSource.Token, SimulatedContactCheckOptimizationMeasurementTime, false, false, false);
          return result;
        }
        finally
        {
          this.cancellationTokenSource.Dispose();
          this.cancellationTokenSource = null;

          this.SetStatusIdle();
        }
      }

      try
      {
        this.cancellationTokenSource = new CancellationTokenSource();
        this.StartMeasureContactCheckOptimization(setup);
        var resetEvent = new ManualResetEventSlim();
        do
        {
          resetEvent.Wait(StatusPollInterval, this.cancellationTokenSource.Token);
        } while (this.MeasurementRunning && !this.cancellationTokenSource.IsCancellationRequested);
        if (this.cancellationTokenSource.IsCancellationRequested)
        {
          throw new OperationCanceledException();
        }
      }
      finally
      {
        this.cancellationTokenSource.Dispose();
        this.cancellationTokenSource = null;

        _ = this.MeasurementRunning;
      }

      return GetContactCheckMeasurementResultsJson();
    }

    [Scriptable]
    public String MeasureContactCheckOptimizationJson(
      SpecialDouble maxCurrentInAmps,
      SpecialDouble maxVoltageInVolts,
      SpecialInteger numberOfPoints,
      SpecialDouble desiredMinRSquared)
    {
      // This overload wraps the values in a setup with NPLC 1 and goes through the setup-based
      // method, so guards, polling and status handling are the same.
      var setup = new ContactCheckOptimizationMeasurementSetup
                  {
                    MaxCurrentInAmps = maxCurrentInAmps,
                    MaxVoltageInVolts = maxVoltageInVolts,
                    NumberOfPoints = numberOfPoints,
                    MinimumRSquared = desiredMinRSquared,
                    Nplc = 1.0
                  };

      return this.MeasureContactCheckOptimizationJson(setup);
    }

    [Scriptable]
    public void StartMeasureContactCheckOptimization(ContactCheckOptimizationMeasurementSetup setup)
    {
      ThrowIfNotConnected();
      ThrowIfMeasureInProgress();

      setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(setup.Nplc);

      StartMeasurementStatus("contact check with optimization");

      if (IsSimulated)
      {
        this.simulator.StartMeasureContactCheckOptimization(setup, StatusPollInterval);
        return;
      }

      Write(setup.GenerateStartMeasurementCommand(FirmwareVersion));
    }

    [Scriptable]
    public void StartMeasureContactCheckOptimization(
      SpecialDouble maxCurrentInAmps,
      SpecialDouble maxVoltageInVolts,
      SpecialInteger numberOfPoints,
      SpecialDouble desiredMinRSquared)
    {
      ThrowIfNotConnected();
      ThrowIfMeasureInProgress();

      // This overload builds its setup itself: NumberOfPoints goes through SpecialInteger.Create
      // and the sampling time is fixed at one cycle instead of being derived from a Nplc field.
      var setup = new ContactCheckOptimizationMeasurementSetup
                  {
                    MaxCurrentInAmps = maxCurrentInAmps,
                    MaxVoltageInVolts = maxVoltageInVolts,
                    NumberOfPoints = SpecialInteger.Create(numberOfPoints),
                    MinimumRSquared = desiredMinRSquared,
                    SamplingTimeInSeconds = GetSamplingTimeInSeconds(1.0)
                  };
      StartMeasurementStatus("contact check with optimization");

      if (IsSimulated)
      {
        this.simulator.StartMeasureContactCheckOptimization(setup, StatusPollInterval);
        return;
      }

      Write(setup.GenerateStartMeasurementCommand(FirmwareVersion));
    }

    [Scriptable]
    public ContactCheckMeasurementResult GetContactCheckMeasurementResults()
    {
      var result = GetContactCheckMeasurementResultsJson();
      return PrisaDex.MLInfrastructure.JsonSerializer<ContactCheckMeasurementResult>.CreateFromString(result, SpecialConverters);
    }

    [Scriptable]
    public String GetContactCheckMeasurementResultsJson()
    {
      ThrowIfNotConnected();

      Log("Getting contact check result", Category.Debug);

      if (IsSimulated)
      {
        return this.simulator.GetContactCheckMeasurementResultsJson();
      }

      return Query(ContactCheckMeasurementResultQuery);
    }

    [Scriptable]
    public ContactCheckDiagnosticResults GetContactCheckDiagnosticResults()
    {
      var rawData = GetContactCheckDiagnosticResultsJson();
      return PrisaDex.MLInfrastructure.JsonSerializer<ContactCheckDiagnosticResults>.CreateFromString(rawData, SpecialConverters);
    }

    [Scriptable]
    public String GetContactCheckDiagnosticResultsJson()
    {
      ThrowIfNotConnected();
      // Diagnostics are refused while a measurement runs, unlike the result getters.
      ThrowIfMeasureInProgress();

      Log("Getting contact check diagnostics", Category.Debug);

      if (IsSimulated)
      {
        return this.simulator.GetContactCheckDiagnosticResultsJson();
      }
      var result = Query(ContactCheckMeasurementDiagnosticsQuery);
      return result;
    }

    [Scriptable]
    public FastHallMeasurementResult MeasureFastHall(FastHallMeasurementSetup setup)
    {
      var result = MeasureFastHallJson(setup);
      return PrisaDex.MLInfrastructure.JsonSerializer<FastHallMeasurementResult>.CreateFromString(result, SpecialConverters);
    }

    [Scriptable]
    public String MeasureFastHallJson(FastHallMeasurementSetup setup)
    {
      ThrowIfNotConnected();
      ThrowIfMeasureInProgress();

      setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(setup.Nplc);

      if (IsSimulated)
      {
        try
        {
          this.cancellationTokenSource = new CancellationTokenSource();
          StartMeasurementStatus("FastHall™");
          var result = this.simulator.MeasureFastHallJson(setup, this.cancellationTokenSource.Token, SimulatedFastHallMeasurementTime);
          return result;
        }
        finally
        {
          this.cancellationTokenSource.Dispose();
          this.cancellationTokenSource = null;

          this.SetStatusIdle();
        }
      }

      try
      {
        this.cancellationTokenSource = new CancellationTokenSource();
        this.StartMeasureFastHall(setup);
        var resetEvent = new ManualResetEventSlim();
        do
        {
          resetEvent.Wait(StatusPollInterval, this.cancellationTokenSource.Token);
        } while (this.MeasurementRunning && !this.cancellationTokenSource.IsCancellationRequested);
        if (this.cancellationTokenSource.IsCancellationRequested)
        {
          throw new OperationCanceledException();
        }
      }
      finally
      {
        this.cancellationTokenSource.Dispose();
        this.cancellationTokenSource = null;

        _ = this.MeasurementRunning;
      }

      return GetFastHallMeasurementResultsJson();
    }

    [Scriptable]
    public void StartMeasureFastHall(FastHallMeasurementSetup setup)
    {
      ThrowIfNotConnected();
      ThrowIfMeasureInProgress();

      setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(setup.Nplc);

      StartMeasurementStatus("FastHall™");

      if (IsSimulated)
      {
        this.simulator.StartMeasureFastHall(setup, 937);
        return;
      }

      Write(setup.GenerateStartMeasurementCommand(FirmwareVersion));
    }

    [Scriptable]
    public FastHallMeasurementResult GetFastHallMeasurementResults()
    {
      var result = GetFastHallMeasurementResultsJson();
      return PrisaDex.MLInfrastructure.JsonSerializer<FastHallMeasurementResult>.CreateFromString(result, SpecialConverters);
    }

    [Scriptable]
    public String GetFastHallMeasurementResultsJson()
    {
      ThrowIfNotConnected();

      Log("Getting FastHall™ measurement result", Category.Debug);

      if (IsSimulated)
      {
        return this.simulator.GetFastHallMeasurementResultsJson();
      }

      var result = Query(FastHallMeasurementResultQuery);
      return result;
    }

    /// <summary>
    /// Returns nothing: a run without field reversal is read afterwards with
    /// GetDcHallMeasurementResults, and a run with field reversal must be resumed by
    /// MeasureDcHallContinue.
    /// </summary>
    [Scriptable]
    public void MeasureDcHall(DcHallMeasurementSetup setup)
    {
      ThrowIfNotConnected();
      ThrowIfMeasureInProgress();

      setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(setup.Nplc);

      if (IsSimulated)
      {
        try
        {
          this.cancellationTokenSource = new CancellationTokenSource();
          this.StartMeasurementStatus("DC Hall");
          this.simulator.MeasureDcHall(setup, this.cancellationTokenSource.Token, SimulatedDcHallMeasurementTime);
          // With field reversal the simulated run stops at the pause and status becomes Waiting;
          // otherwise it has finished and shows Idle.
          if (setup.WithFieldReversal)
          {
            this.UpdateStatus(InstrumentStatus.Waiting, "A DC Hall measurement is waiting for field reversal");
          }
          else
          {
            this.SetStatusIdle();
          }
        }
        catch (Exception)
        {
          // Any failure, including cancellation, resets status to Idle before the exception
          // continues.
          this.SetStatusIdle();
          throw;
        }
        finally
        {
          // Read only for its side effect, as on the instrument path: a run that waits for field
          // reversal marks the waiting state, so later polls keep the Waiting status set above.
          _ = this.IsDcHallMeasurementWaiting;
          this.cancellationTokenSource.Dispose();
          this.cancellationTokenSource = null;
        }

        return;
      }

      try
      {
        this.cancellationTokenSource = new CancellationTokenSource();
        this.StartMeasureDcHall(setup);
        var resetEvent = new ManualResetEventSlim();
        do
        {
          resetEvent.Wait(StatusPollInterval, this.cancellationTokenSource.Token);
          // && binds tighter than ||: the loop ends when a run without field reversal is no longer
          // running, or when a run with field reversal reports the pause. With WithFieldReversal
          // true, polling continues until IsDcHallMeasurementWaiting returns true.
          if (!setup.WithFieldReversal && !this.IsDcHallMeasurementRunning
              || setup.WithFieldReversal && this.IsDcHallMeasurementWaiting)
          {
            break;
          }
        } while (!this.cancellationTokenSource.IsCancellationRequested);
        // A cancelled run shows Idle, since no pause will follow.
        if (this.cancellationTokenSource.IsCancellationRequested)
        {
          SetStatusIdle();
          throw new OperationCanceledException();
        }
        // A paused run shows Waiting; its results come only once MeasureDcHallContinue finishes.
        if (setup.WithFieldReversal)
        {
          SetStatusWaiting();
        }
      }
      finally
      {
        this.cancellationTokenSource?.Dispose();
        this.cancellationTokenSource = null;
        // Discarded read that brings the status in line with the instrument's running state.
        _ = MeasurementRunning;
      }
    }

    [Scriptable]
    public String MeasureDcHallContinueJson()
    {
      ThrowIfNotConnected();

      // Requires the paused state; the read also sets measurementWaiting, which
      // StartMeasurementStatus then clears so the end of this run shows Idle instead of Waiting.
      if (!this.IsDcHallMeasurementWaiting)
      {
        throw new InvalidOperationException("No DC Hall measurement is in progress");
      }

      this.StartMeasurementStatus("continued DC hall");
      if (IsSimulated)
      {
        try
        {
          this.cancellationTokenSource = new CancellationTokenSource();
          // This second call replaces the status label with "DC Hall".
          this.StartMeasurementStatus("DC Hall");
          var result = this.simulator.MeasureDcHallContinueJson(this.cancellationTokenSource.Token, SimulatedDcHallMeasurementTime);
          return result;
        }
        finally
        {
          this.cancellationTokenSource.Dispose();
          this.cancellationTokenSource = null;

          this.SetStatusIdle();
        }
      }

      try
      {
        this.cancellationTokenSource = new CancellationTokenSource();
        // Sent through the Write override, so an instrument error raises ScpiErrorException before
        // polling begins.
        this.Write(ContinueDcHallMeasurementCommand);
        var resetEvent = new ManualResetEventSlim();
        do
        {
          resetEvent.Wait(StatusPollInterval, this.cancellationTokenSource.Token);
        } while (this.MeasurementRunning && !this.cancellationTokenSource.IsCancellationRequested);
        if (this.cancellationTokenSource.IsCancellationRequested)
        {
          throw new OperationCanceledException();
        }
      }
      finally
      {
        // Idle is set first; the discarded MeasurementRunning read after it changes status only if
        // its running state differs from the last one seen.
        this.SetStatusIdle();
        this.cancellationTokenSource.Dispose();
        this.cancellationTokenSource = null;

        _ = this.MeasurementRunning;
      }

      return GetDcHallMeasurementResultsJson();
    }

    /// <summary>
    /// Sends a DC Hall measurement command and does not wait for the measurement to complete.
    /// </summary>
    /// <param name="setup">
    /// An object specifying the setup of the DC Hall measurement.
    /// </param>
    [Scriptable]
    public void StartMeasureDcHall(DcHallMeasurementSetup setup)
    {
      ThrowIfNotConnected();
      ThrowIfMeasureInProgress();

      setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(setup.Nplc);

      StartMeasurementStatus("DC Hall");

      if (IsSimulated)
      {
        this.simulator.StartMeasureDcHall(setup, 937);
        return;
      }

      Write(setup.GenerateStartMeasurementCommand(FirmwareVersion));
    }

    [Scriptable]
    public DcHallMeasurementResult MeasureDcHallContinue()
    {
      // The waiting precondition and the polling are in MeasureDcHallContinueJson; this only
      // parses its JSON.
      var result = MeasureDcHallContinueJson();
      return PrisaDex.MLInfrastructure.JsonSerializer<DcHallMeasurementResult>.CreateFromString(result, SpecialConverters);
    }

    [Scriptable]
    public void StartMeasureDcHallContinue()
    {
      ThrowIfNotConnected();

      if (!this.IsDcHallMeasurementWaiting)
      {
        throw new InvalidOperationException("No DC Hall measurement is in progress");
      }

      this.StartMeasurementStatus("continued DC hall");
      if (IsSimulated)
      {
        this.cancellationTokenSource = new CancellationTokenSource();
        this.simulator.MeasureDcHallContinueJson(this.cancellationTokenSource.Token, SimulatedDcHallMeasurementTime);
      }

      this.Write(ContinueDcHallMeasurementCommand);
    }

    [Scriptable]
    public DcHallMeasurementResult GetDcHallMeasurementResults()
    {
      var result = GetDcHallMeasurementResultsJson();
      return PrisaDex.MLInfrastructure.JsonSerializer<DcHallMeasurementResult>.CreateFromString(result, SpecialConverters);
    }

    [Scriptable]
    public String GetDcHallMeasurementResultsJson()
    {
      ThrowIfNotConnected();

      Log("Getting DC Hall measurement result", Category.Debug);

      if (IsSimulated)
      {
        return this.simulator.GetDcHallMeasurementResultsJson();
      }

      var result = Query(DcHallMeasurementResultQuery);
      return result;
    }

    /// <summary>
    /// Cancel a long running process like waiting for a measurement to complete.
    /// </summary>
    public override void CancelLongRunningProcesses()
    {
      // Only a live source not yet cancelled is cancelled; with none, only the instrument reset
      // runs.
      if (this.cancellationTokenSource != null && !this.cancellationTokenSource.IsCancellationRequested)
      {
        this.cancellationTokenSource.Cancel();
      }

      // Runs even without a blocking wait, so measurements begun with the Start methods are
      // stopped too.
      this.ResetRunningMeasurement();
    }

    /// <summary>
    /// Gets default setting for the Controller driver.
    /// </summary>
    /// <returns>the default settings</returns>
    public override DeviceSettings GetDefaultSettings()
    {
      return new M91FastHallSettings();
    }

    #region InstrumentDriverBase Methods

    public override void AddToMonitorPane(IMonitorPaneTemplateService templateService)
    {
      // Registers this driver with the template service and keeps the returned template; from here
      // on UpdateStatus has a pane to write to.
      var templateId = templateService.AddTemplate(this);
      this.monitorPaneTemplate = templateService.GetTemplate(templateId);
      this.monitorPaneTemplate.ConnectionSwitchEnabled = true;
      this.monitorPaneTemplate.StatusVisible = true;
      this.monitorPaneTemplate.ValueVisible = false;

      // With Name "Hall1" the header reads M91 FastHall™ ("Hall1").
      this.monitorPaneTemplate.Header = "M91 FastHall™" + " (\"" + Name + "\")";

      // The refresh timer re-applies CurrentStatus every 2000 ms.
      monitorPaneTemplate.RefreshTimer.Tick += this.RefreshTimer_Tick;
      monitorPaneTemplate.RefreshTimer.Interval = TimeSpan.FromMilliseconds(RefreshIntervalMilliseconds);
      monitorPaneTemplate.RefreshTimer.Start();
      // The pane starts as Disconnected whatever the connection state.
      this.UpdateStatus(InstrumentStatus.Disconnected);
    }

    public override void AddToUtilities(IUtilityTemplateService templateService)
    {
    }

    public override void Initialize()
    {
      // Needs AddToMonitorPane first, since SetStatusIdle writes to the pane.
      this.SetStatusIdle();
    }

    /// <summary>
    /// Sends a command and then checks for errors.
    /// </summary>
    /// <param name="command">The command to send.</param>
    [Scriptable]
    public override void Write(string command)
    {
      // Each command is followed by one extra query for the error queue; the thrown
      // ScpiErrorException carries all queued errors and the command text.
      base.Write(command);

      var errors = GetAllErrors();
      if (errors.Count > 0)
      {
        throw new ScpiErrorException(errors, command);
      }
    }

    /// <summary>
    /// Sends a query and then checks for errors.
    /// </summary>
    /// <param name="query">The query to send.</param>
    [Scriptable]
    public override string Query(string query)
    {
      // When errors were queued the response is dropped and ScpiErrorException is thrown instead.
      var response = base.Query(query);

      var errors = GetAllErrors();
      if (errors.Count > 0)
      {
        throw new ScpiErrorException(errors, query);
      }

      return response;
    }

    /// <summary>
    /// The disconnect remote instrument override for M91.
    /// </summary>
    public override void Disconnect()
    {
      // The pane shows Disconnected once the base disconnect has finished.
      base.Disconnect();
      this.UpdateStatus(InstrumentStatus.Disconnected);
    }

    #endregion

    private void RefreshTimer_Tick(object sender, EventArgs e)
    {
      // Re-applies the last status on each tick so the pane reflects CurrentStatus.
      this.UpdateStatus(this.CurrentStatus);
    }

    private void ThrowIfMeasureInProgress()
    {
      // Reads MeasurementRunning, so the check both guards and refreshes the status.
      if (!this.MeasurementRunning)
      {
        return;
      }

      throw new InvalidOperationException("A measurement is already in progress");
    }

    private void UpdateStatus(InstrumentStatus status, string toolTip = null, string measurement = null)
    {
      // The tooltip is shown only when non-blank text is given.
      this.monitorPaneTemplate.StatusTooltipVisible = !string.IsNullOrWhiteSpace(toolTip);
      this.monitorPaneTemplate.StatusTooltip = toolTip;

      this.CurrentStatus = status;
      if (status == InstrumentStatus.Measuring)
      {
        // The name follows the description directly, e.g. "Connected, measuring " plus
        // "four-wire".
        this.monitorPaneTemplate.Status = status.GetDescription() + measurement;
      }
      else
      {
        this.monitorPaneTemplate.Status = status.GetDescription();
      }
    }

    /// <summary>
    /// Marks a measurement as started and shows it as the current status.
    /// </summary>
    /// <param name="measurement">
    /// The name of the measurement being started.
    /// </param>
    private void StartMeasurementStatus(string measurement)
    {
      // Marking the run as started before the instrument confirms means MeasurementRunning sees no
      // rising edge later; clearing the waiting flag makes the end of this run show Idle.
      this.measurementStarted = true;
      this.measurementWaiting = false;
      this.Log("Starting " + measurement, Category.Debug);
      // Passes the pane's current tooltip back in, so it stays as it was.
      this.UpdateStatus(InstrumentStatus.Measuring, this.monitorPaneTemplate.StatusTooltip, measurement);
    }

    private bool ResetMeasurement(Func<bool> isRunningCheck, string resetMeasurementCommand, bool secondAttempt = false)
    {
      var measurementInProgress = false;
      try
      {
        // The check runs inside try, so a ScpiErrorException from it or from the reset gets one
        // retry.
        if (isRunningCheck())
        {
          measurementInProgress = true;
          // base.Write skips the error-queue read that the Write override adds.
          base.Write(resetMeasurementCommand);
          // Under SCPI, *OPC? answers only once pending operations finish, so this returns after
          // the reset has completed.
          Query("*OPC?", 30000);
        }
      }
      catch (ScpiErrorException)
      {
        // A second failure is rethrown; the first triggers one retry with secondAttempt set, and
        // the retry's return value is not used.
        if (secondAttempt)
        {
          throw;
        }
        ResetMeasurement(isRunningCheck, resetMeasurementCommand, secondAttempt: true);
      }
      // True when a running measurement was found, even if the reset then threw and was retried,
      // so the caller stops checking the remaining kinds.
      return measurementInProgress;
    }

    /// <summary>
    /// Updates the driver idle status.
    /// </summary>
    private void SetStatusIdle()
    {
      // Settings.CurrentInterface becomes the tooltip.
      this.UpdateStatus(InstrumentStatus.Idle, Settings.CurrentInterface);
    }

    private void SetStatusWaiting()
    {
      this.UpdateStatus(InstrumentStatus.Waiting, "A DC Hall measurement is waiting for field reversal");
    }

    /// <summary>
    /// Logs a message via ILoggerFacade.
    /// </summary>
    /// <param name="message">
    /// The message to log.
    /// </param>
    /// <param name="category">
    /// The category.
    /// </param>
    private void Log(string message, Category category)
    {
      // With Name "Hall1" a message reads "M91FastHall (Hall1):  Connected".
      this.platformLogger.Log(DriverName + " (" + this.Name + "):  " + message, category);
    }

    private SpecialDouble GetSamplingTimeInSeconds(double nplc)
    {
      // Settings must be M91FastHallSettings or the cast throws. One power line cycle lasts 1/60 s
      // at 60 Hz and 1/50 s otherwise, and the result is that times nplc: nplc 2 at 50 Hz gives
      // 0.04 s, nplc 1 at 60 Hz about 0.0167 s.
      var operationFrequencyMinimumSamplingTime = ((M91FastHallSettings)Settings).OperationFrequency == OperationFrequency.Hz60
                                                    ? 1.0 / 60.0
                                                    : 1.0 / 50.0;
      return SpecialDouble.Create(operationFrequencyMinimumSamplingTime * nplc);
    }

    #endregion Methods

    /// <summary>
    /// Bits of the operation status register.
    /// </summary>
    [Flags]
    public enum OperationStatusRegister
    {
      [Description("No error")] None = 0,
      /// <summary>
      /// Bit 4, so it appears as 16 in the integer reply.
      /// </summary>
      [Description("Measuring done")] MeasuringDone = 1 << 4,
    }

    /// <summary>
    /// Bits of the questionable status register.
    /// </summary>
    [Flags]
    public enum QuestionableConditionRegister
    {
      [Description("No error")] None = 0,
      [Description("Source in voltage compliance/current limit")] ComplianceLimit = 1 << 0,
      [Description("Resistivity value is negative")] ResistivityValueNegative = 1 << 1,
      [Description("Current measurement overload")] CurrentMeasurementOverload = 1 << 5,
      [Description("Voltage measurement overload")] VoltageMeasurementOverload = 1 << 6,
      [Description("Inter-processor communication error")] InterProcessorCommunicationError = 1 << 9,
      [Description("Measured R^2 value less than minimum user-defined R^2 value")] RSquaredValueOutOfRange = 1 << 12,
      [Description("Calculated F value out of acceptable range")] FValueOutOfRange = 1 << 13,
      [Description("Temperature compensation Error")] GeometryOutOfRange = 1 << 14,
    }
  }
}
