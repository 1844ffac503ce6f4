/*
 * Keeps Bluetooth LE links to one or more fridges, with one manager per fridge slot held in a
 * static list that Instance grows on demand. A scan fills FridgeDeviceList with devices whose
 * names match and blocks on a semaphore until the scan timeout releases it. A device chosen with
 * SetSelectedFridge has its id saved, and ConnectToFridgeAsync then reconnects to that id, reads
 * one packet, probes the fridge type and subscribes to notifications. Incoming packets become
 * CurrentData and are announced through Android local broadcasts, while setter methods edit
 * CurrentData, broadcast and write a command packet. A static timestamp of the last write holds
 * off incoming updates for 5 seconds across all managers, and a heartbeat timer reconnects when
 * the device drops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MIDEREX.LINX.FridgeModule.FridgeComms.Packets;
using MIDEREX.LINX.FridgeModule.Models;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;
using Serilog;

namespace MIDEREX.LINX.FridgeModule.FridgeComms
{
  /// <summary>
  /// One instance per fridge slot; the constructor is private, so instances come only from
  /// Instance.
  /// </summary>
  public class FridgeBleManager
  {
    // Fridge Proprietary Services
    public static string UUID_FRIDGE_SERVICE_TX = "0073d4a2-acfa-49f8-a2a7-757e2aa588ff";
    public static string UUID_FRIDGE_CHAR_TX = "0073d4a2-aacf-49f8-a2a7-757e2aa588ff";
    /// <summary>
    /// Service and characteristic read once per connection by ReadCharacteristicsFromFridge to get
    /// the first packet.
    /// </summary>
    public static readonly Guid TX_UUID_SERVICE = Guid.Parse(UUID_FRIDGE_SERVICE_TX);
    private static readonly Guid TX_UUID_CHAR = Guid.Parse(UUID_FRIDGE_CHAR_TX);

    // Fridge Generic Services
    private static string UUID_FRIDGE_SERVICE = "49535343-fe7d-4ae5-8fa9-9fafd205e455";
    private static string UUID_FRIDGE_CHAR_NOTIFY = "49535343-1e4d-4bd9-ba61-23c647249616";
    private static string UUID_FRIDGE_CHAR_WRITE = "49535343-8841-43f4-a8d4-ecbe34729bb3";
    /// <summary>
    /// Service that holds both the notify characteristic subscribed in SubscribeToCharacteristics
    /// and the write characteristic used by WriteDataToFridgeAsync.
    /// </summary>
    public static readonly Guid UUID_SERVICE = Guid.Parse(UUID_FRIDGE_SERVICE);
    private static readonly Guid UUID_CHAR_NOTIFY = Guid.Parse(UUID_FRIDGE_CHAR_NOTIFY);
    private static readonly Guid UUID_CHAR_WRITE = Guid.Parse(UUID_FRIDGE_CHAR_WRITE);

    /// <summary>
    /// Static, so a write from any manager holds off UI updates for every manager;
    /// DateTime.MinValue means no hold-off is active.
    /// </summary>
    private static DateTime fridgeLastChangeRequestSent = DateTime.MinValue;

    /// <summary>
    /// Matched with string.Contains, which is ordinal and case-sensitive, against each discovered
    /// device name.
    /// </summary>
    private readonly string DeviceSearchName = "LINXF";
    /// <summary>
    //    Connectable Device to be used by the Bluetooth Service.
    /// </summary>
    public static IBluetoothLE BluetoothLECurrent { get; set; }
    /// <summary>
    /// Cleared at the start of each scan and filled by DeviceDiscoveredHandler while it runs.
    /// </summary>
    public List<IDevice> FridgeDeviceList { get; } = new List<IDevice>();
    public IDevice Fridge { get; set; }
    public ICharacteristic NotifyDataCharacteristic { get; set; }

    /// <summary>
    ///     Indicates if the device has discovered services and characteristics to enable Bluetooth Data Transfers
    /// </summary>
    public bool IsConnected { get; private set; }

    /// <summary>
    /// Last valid packet, also edited in place by the setter methods; null before the first valid
    /// packet and after a disconnect.
    /// </summary>
    private FridgeToAppPacket CurrentData;
    private bool _isConfigured;
    /// <summary>
    /// Recreated by every scan with count 0 and maximum 1, and stays null until the first scan.
    /// </summary>
    private SemaphoreSlim Semaphore;
    /// <summary>
    /// Ticks every 5 s while connected and every 15 s while PulseHeartbeat is retrying a lost link.
    /// </summary>
    private System.Timers.Timer HeartbeatTimer;
    private int fridgeNumber;
    private byte[] previousData;

    /// <summary>
    /// Indexed by fridge number; entry i is the manager for slot i.
    /// </summary>
    private static List<FridgeBleManager> bluetoothManagerList = new List<FridgeBleManager>();

    /// <summary>
    /// Intent action names and extra keys that receivers use to pick up the broadcasts sent below.
    /// </summary>
    public static string NotificationDataDidChange = "FridgeBleManager.DataUpdateNotificationKey";
    public static string NotificationErrorCodeDidChange = "FridgeBleManager.ErrorCodeUpdateNotificationKey";
    public static string NotificationErrorCodeValue = "ErrorCodeValue";
    public static string NotificationFridgeNumberValue = "FridgeNumberValue";

    /// <summary>
    /// Returns the manager for a slot, creating every missing slot up to it; for example, with an
    /// empty list, Instance(2) creates managers 0, 1 and 2. A negative number throws from the list
    /// indexer.
    /// </summary>
    public static FridgeBleManager Instance(int fridgeNumber)
    {
      // Only the very first call captures the adapter and hooks state logging, so the handler is
      // attached once.
      if (bluetoothManagerList.Count == 0)
      {
        BluetoothLECurrent = CrossBluetoothLE.Current;
        CrossBluetoothLE.Current.StateChanged += StateChangedHandler;
      }

      if (bluetoothManagerList.Count() <= fridgeNumber)
      {
        for (int i = bluetoothManagerList.Count(); i <= fridgeNumber; i++)
        {
          bluetoothManagerList.Add(new FridgeBleManager(i));
        }
      }

      return bluetoothManagerList[fridgeNumber];
    }

    /// <summary>
    /// Only builds the heartbeat timer and does not start it; ConnectToFridgeAsync, HandleConnected
    /// and DisconnectFromFridge start it.
    /// </summary>
    private FridgeBleManager(int fridgeNumber)
    {
      this.fridgeNumber = fridgeNumber;
      HeartbeatTimer = new System.Timers.Timer
      {
        Interval = 5000,
        AutoReset = true
      };
      HeartbeatTimer.Elapsed += PulseHeartbeat;
    }

    /// <summary>
    ///     To be used when we have a previously Connected Device
    /// </summary>
    private async Task<bool> ConnectAsync()
    {
      Log.Info($"(BluetoothManager) - ConnectAsync: Connecting to known device: {Settings.GetFridgeGuid(fridgeNumber)}");

      // Cancels the connect after 10 s, which surfaces as the TaskCanceledException caught in
      // ConnectToFridgeAsync.
      var delayToken = new CancellationTokenSource(TimeSpan.FromSeconds(10));

      ConnectParameters connectionParams = new ConnectParameters(false, true);

      // Value throws when no GUID is stored, so callers check HasValue before calling this method.
      Guid connectionGuid = Settings.GetFridgeGuid(fridgeNumber).Value;
      Log.Debug("Attempt to connect to stored Fridge GUID: " + connectionGuid.ToString());

      Fridge = await BluetoothLECurrent.Adapter.ConnectToKnownDeviceAsync(connectionGuid, connectionParams, delayToken.Token);

      // The result of HandleConnected is ignored; this method returns true whenever the connect
      // call did not throw, and callers read IsConnected instead.
      await HandleConnected(Fridge);

      return true;
    }

    /// <summary>
    /// Swallows connection failures and reports the outcome through IsConnected; it throws only
    /// when Bluetooth is not on.
    /// </summary>
    public async Task<bool> ConnectToFridgeAsync()
    {
      Log.Debug("(BluetoothManager) Connect to Fridge " + fridgeNumber.ToString());
      // Safe to call repeatedly, because _isConfigured stops the adapter handlers from being
      // attached twice.
      ConfigureAdapter();

      if (IsBluetoothEnabled())
      {
        // If already connected return
        if (IsConnected)
        {
          Log.Info("(BluetoothManager) - ConnectToFridgeAsync Already connected");
          return true;
        }

        // Try to connect to previously paired device
        if (Settings.GetFridgeGuid(fridgeNumber).HasValue)
        {
          try
          {
            await ConnectAsync();
          }
          catch (DeviceConnectionException connectEx)
          {
            Log.Info("(BluetoothManager) - ConnectToFridgeAsync: Could not connect to previously known device: " + connectEx.Message);

            // A GATT 133 failure gets exactly one retry after 100 ms; if the retry fails too, the
            // failure is only logged.
            if (connectEx.Message.Contains("GattCallback error: 133"))
            {
              Log.Warning("GATT 133 Error!");

              try
              {
                await Task.Delay(100);
                await ConnectAsync();
              }
              catch (Exception ex2)
              {
                Log.Warning("Gatt reconnect failed " + ex2.Message);
              }
            }
          }
          catch (DeviceDiscoverException ex)
          {
            Log.Debug("DeviceDiscoverException " + ex.Message);
          }
          catch (System.Threading.Tasks.TaskCanceledException ttEx)
          {
            Log.Info("(BluetoothManager) - ConnectToFridgeAsync: Timeout on connecting to known device: " + ttEx.Message);
          }
          catch (Exception ex)
          {
            // Device-not-found failures are picked out by matching text in the exception message.
            if (ex.Message.Contains("Device") && ex.Message.Contains("not found"))
            {
              Log.Info("(BluetoothManager) - ConnectToFridgeAsync: Device not found");
            }
            else
            {
              Log.Warning("(BluetoothManager) ConnectToFridgeAsync: ==> gen ex: " + ex.Message);
            }
          }
        }
        else
        {
          Log.Debug("(BluetoothManager) - ConnectToFridgeAsync: No fridge to connect to");
        }

        Log.Debug($"(BluetoothManager - ConnectToFridgeAsync) returned {IsConnected}");
        // The heartbeat starts even after a failed connect, so PulseHeartbeat keeps retrying the
        // stored device.
        HeartbeatTimer.Start();
        return IsConnected;
      }
      else
      {
        Log.Warning($"(BluetoothManager - ConnectToFridgeAsync) BLE in incorrect state: {BluetoothLECurrent.State}");
        IsConnected = false;

        // Off gives BluetoothNotEnabledException; any other state that is not On gives
        // DeviceDiscoverException.
        if (BluetoothLECurrent.State == BluetoothState.Off)
        {
          throw new BluetoothNotEnabledException("BluetoothOff");
        }
        else
        {
          throw new DeviceDiscoverException();
        }
      }
    }

    /// <summary>
    /// Disposes any previous device and saves the new id and name only when they differ from the
    /// stored GUID. It does not connect, and a null device throws when Fridge.Id is read.
    /// </summary>
    public void SetSelectedFridge(IDevice fridgeDevice)
    {
      if (Fridge != null)
      {
        Fridge.Dispose();
      }

      Fridge = fridgeDevice;

      // A slot with no stored GUID compares unequal to any device id, so the first selection is
      // always saved.
      if (Settings.GetFridgeGuid(fridgeNumber) != Fridge.Id)
      {
        Log.Debug($"(ScanForDevicesAsync) Fridge Guid updated");
        Settings.SetFridgeGuid(fridgeNumber, Fridge.Id, Fridge.Name);
      }
    }

    /// <summary>
    /// Fails fast when Bluetooth or location is off, before touching the adapter, then waits until
    /// the semaphore is released by the scan timeout or HandleConnected.
    /// </summary>
    public async Task ScanForDevicesAsync()
    {
      if (!IsBluetoothEnabled())
      {
        throw new BluetoothNotEnabledException("Bluetooth Not Enabled");
      }
      if (!IsLocationServicesEnabled())
      {
        throw new LocationServicesNotEnabledException("Location Services Not Enabled");
      }

      ConfigureAdapter();

      FridgeDeviceList.Clear();
      // Starting count 0 makes the WaitAsync below block until some Release.
      Semaphore = new SemaphoreSlim(0, 1);

      if (!BluetoothLECurrent.Adapter.IsScanning)
      {
        await BluetoothLECurrent.Adapter.StartScanningForDevicesAsync();
        await Semaphore.WaitAsync();
      }
      else
      {
        // When a scan is already running, the method returns at once and leaves FridgeDeviceList
        // empty.
        Log.Debug("(ScanForDevicesAsync) Adapter already scanning");
      }
    }

    /// <summary>
    /// ScanTimeout is in milliseconds, so the log line shows 5000 / 1000 = 5 sec.
    /// </summary>
    private void ConfigureAdapter()
    {
      if (!_isConfigured)
      {
        BluetoothLECurrent.Adapter.ScanTimeout = 5000;
        BluetoothLECurrent.Adapter.DeviceDiscovered += DeviceDiscoveredHandler;
        BluetoothLECurrent.Adapter.ScanTimeoutElapsed += BLETimeoutHandler;
        _isConfigured = true;
        Log.Info($"(BluetoothManager) Configure. Timeout: {BluetoothLECurrent.Adapter.ScanTimeout / 1000} sec");
      }
    }

    /// <summary>
    /// Detaches the handlers that ConfigureAdapter attached and resets the flag, so a later
    /// ConfigureAdapter attaches them exactly once again; it also marks the link down.
    /// </summary>
    private void UnconfigureAdapter()
    {
      Log.Debug("(BluetoothManager) Deregister events, Reset flags, Stop charactersitic updates");
      BluetoothLECurrent.Adapter.DeviceDiscovered -= DeviceDiscoveredHandler;
      BluetoothLECurrent.Adapter.ScanTimeoutElapsed -= BLETimeoutHandler;
      _isConfigured = false;
      IsConnected = false;
    }

    /// <summary>
    /// When called populates an internal list of Bluetooth devices whose name contains the fridge search name
    /// </summary>
    private async void DeviceDiscoveredHandler(object sender, DeviceEventArgs e)
    {
      // Devices without an advertised name are skipped before any name matching.
      if (e.Device.Name == null)
      {
        // We have no idea what this device is 
        Log.Verbose("No device name found, ignore BLE device");
        return;
      }

      Log.Info("(BluetoothManager) Device discovered: " + e.Device.Name);
      if (e.Device.Name.Contains(DeviceSearchName))
      {
        Log.Info($"(BluetoothManager) Fridge found (State: {e.Device.State}, Id: {e.Device.Id})");

        // Make sure don't already have this fridge as an active fridge
        for (int i = 0; i < Settings.GetNumberOfFridges(false); i++)
        {
          // ignore check for this fridgeNumber, want to see if it in use on another fridgeNumber
          if (i == fridgeNumber)
          {
            continue;
          }

          if (Settings.IsActive(i))
          {
            var deviceId = Settings.GetFridgeGuid(i)?.ToString();
            if (deviceId != null)
            {
              if (deviceId.Contains(e.Device.Id.ToString()))
              {
                Log.Debug("Fridge is already added in different tab...ignoring");
                return;
              }
            }
          }
        }

        // Nothing checks for entries already in the list, so a device reported twice during one
        // scan is added twice.
        FridgeDeviceList.Add(e.Device);
      }
    }

    /// <summary>
    /// Releasing the semaphore here is what lets a waiting ScanForDevicesAsync return once the 5 s
    /// scan timeout fires.
    /// </summary>
    private void BLETimeoutHandler(object sender, EventArgs a)
    {
      Log.Info($"(BLETimeoutHandler) - Scan Timeout");

      try 
      {
        // Releases only when the count is zero, so a release that already came from
        // HandleConnected is not repeated. A slot that never scanned has no semaphore.
        if (Semaphore != null && Semaphore.CurrentCount == 0)
        {
          Semaphore.Release();
        }
      }
      catch(SemaphoreFullException e)
      {
        Log.Warning("BLE Timeout - " + e.Message);
      }
    }

    /// <summary>
    ///     Used to register and configure the connected event for bluetooth
    /// </summary>
    private async Task<bool> HandleConnected(IDevice device)
    {
      // A null device and an existing connection both return false before any state is touched.
      if (device == null)
      {
        Log.Error("(HandleConnected) Already connected!");
        return false;
      }
      if (IsConnected)
      {
        // This happens when a user presses Connect more than once usually
        Log.Error("(HandleConnected) Already connected!");
        return false;
      }

      Log.Info("(HandleConnected) - Connecting");
      // Stopped so a heartbeat tick cannot start a reconnect while setup is still running; it is
      // restarted at the end.
      HeartbeatTimer.Stop();

      // Set early so a second HandleConnected call made during setup returns false at once.
      IsConnected = true;

      // force bypasses the write hold-off so CurrentData is filled, which CheckFridgeType and
      // DetermineFridgeType need.
      await ReadCharacteristicsFromFridge(true);

      await CheckFridgeType();

      var subscribed = await SubscribeToCharacteristics();

      // Save Fridge Guid
      if (Settings.GetFridgeGuid(fridgeNumber) != Fridge.Id)
      {
        Log.Debug("(HandleConnected) Fridge Guid updated");
        Settings.SetFridgeGuid(fridgeNumber, Fridge.Id, Fridge.Name);
      }

      // The final link state depends only on whether the notification subscription worked.
      IsConnected = subscribed;

      // Release throws SemaphoreFullException when the count is already 1, and
      // NullReferenceException when no scan ever created the semaphore; both are caught and
      // logged.
      try
      {
        Semaphore.Release();
      }
      catch (SemaphoreFullException e)
      {
        Log.Warning("(HandleConnected) SemaphoreFullException : " + e.Message);
      }
      catch (Exception e)
      {
        Log.Error("(HandleConnected) Semaphore exception: " + e.Message);
      }

      HeartbeatTimer.Start();
      Log.Debug($"(HandleConnected) Heartbeat started: {HeartbeatTimer.Enabled}, Interval: {HeartbeatTimer.Interval}");

      // Returns true even when the subscription failed; IsConnected carries the real outcome.
      return true;
    }

    /// <summary>
    ///     Used to register to the notifications
    /// </summary>
    private async Task<bool> SubscribeToCharacteristics()
    {
      // Any failure, including a null service or characteristic that throws on use, is logged and
      // returns false.
      try
      {
        var service = await Fridge.GetServiceAsync(UUID_SERVICE);

        NotifyDataCharacteristic = await service.GetCharacteristicAsync(UUID_CHAR_NOTIFY);
        NotifyDataCharacteristic.ValueUpdated += ReadDataEventHandlerAsync;
        await NotifyDataCharacteristic.StartUpdatesAsync();

        return true;
      }
      catch (InvalidOperationException iex)
      {
        Log.Error($"(BluetoothManager) Unable to subscribe to Notify Char : " + iex.Message);
        return false;
      }
      catch (Exception ex)
      {
        Log.Error("(BluetoothManager) Active Fault Status: " + ex.Message);
        return false;
      }
    }

    /// <summary>
    ///     Used to call a method periodically to register discovery
    /// </summary>
    private async void PulseHeartbeat(object sender, System.Timers.ElapsedEventArgs e)
    {
      Log.Verbose("(BluetoothManager) Heartbeat");
      // No device, or a disconnected one, starts a reconnect attempt; a connected device only
      // restores the 5 s interval.
      if (Fridge == null || Fridge.State == DeviceState.Disconnected)
      {
        // A slot with no stored GUID has nothing to reconnect to, so the heartbeat stops for good
        // until something starts it again.
        if (Settings.GetFridgeGuid(fridgeNumber) == null)
        {
          HeartbeatTimer.Stop();
          return;
        }

        // Clears state and disposes the stale device; because resetFridgeGuid is false, this also
        // restarts the timer.
        DisconnectFromFridge();

        try
        {
          // Retries run every 15 s; the exception ConnectToFridgeAsync throws when Bluetooth is
          // off is caught and logged below.
          HeartbeatTimer.Interval = 15000;
          await ConnectToFridgeAsync();
          BroadcastDataChanged();
        }
        catch (Exception ex)
        {
          Log.Debug("Unable to connect Fridge : " + ex.Message);
        }
      }
      else
      {
        HeartbeatTimer.Interval = 5000;
      }
    }

    private static void StateChangedHandler(object sender, BluetoothStateChangedArgs e)
    {
      Log.Debug($"(BluetoothManager) BLE State Changed - Old: {e.OldState}, New: {e.NewState}");
    }

    /// <summary>
    /// Returns the same object that the setter methods edit in place, not a copy.
    /// </summary>
    public FridgeToAppPacket GetCurrentData()
    {
      return CurrentData;
    }

    /// <summary>
    ///     Used to register and read TX notifications from the satellite by the fridge.
    ///     This is the callback method that parses the data received into the corresponding object data
    /// </summary>
    [SuppressMessage("ReSharper", "AsyncVoidLambda")]
    private async void ReadDataEventHandlerAsync(object s, CharacteristicUpdatedEventArgs a)
    {
      // Notifications that arrive within 5 s of a write are dropped, so the fridge's older state
      // does not overwrite what the user just set.
      if (ShouldUpdateUI())
      {
        FridgeToAppPacket packet = new FridgeToAppPacket(a.Characteristic.Value);
        processPacketData(packet);

        BroadcastDataChanged();
      }
    }

    /// <summary>
    ///     Parses a FridgeToAppPacket and determines if error code needs to be broadcast
    /// </summary>
    /// <param name="packet">Recieved data from BLE</param>
    private void processPacketData(FridgeToAppPacket packet)
    {
      // Null or invalid packets are dropped and CurrentData stays as it was.
      if (packet == null)
      {
        return;
      }
      if (!packet.IsValid())
      {
        return;
      }

      bool errorCodeChanged = false;

      // For example, a first packet with a non-OK code counts as a change, and so does a later
      // packet whose code differs from the one held.
      if (CurrentData == null && packet.GetErrorCode() != FridgeToAppPacket.TBERR_OK)
      {
        errorCodeChanged = true;
      }
      else if (CurrentData != null && packet.GetErrorCode() != CurrentData.GetErrorCode())
      {
        errorCodeChanged = true;
      }

      // Check if high voltage cut out
      if (CurrentData != null && CurrentData.IsAcCutInSet() && !packet.IsAcCutInSet())
      {
        fridgeChangeACVoltageTime = DateTime.Now;
      }

      previousData = packet.GetByteData();

      Log.Verbose(packet.ToString());
      CurrentData = packet;

      // Each accepted packet writes the fridge's unit setting to the stored settings.
      Settings.SetUnitsCelsius(fridgeNumber, packet.GetTempUnits() == FridgePacket.SETTING_UNITS_CELSIUS);

      if (errorCodeChanged)
      {
        // Unlike BroadcastDataChanged, this is sent whatever fridge is currently selected, with
        // the slot number in the intent.
        BroadcastErrorCode(fridgeNumber, packet.GetErrorCode());
      }
    }

    /// <summary>
    /// Probes only when the stored type is UnknownNoComms or ClassicBlueNoComms, marking it
    /// UnknownNoComms first; known types are left alone.
    /// </summary>
    private async Task<bool> CheckFridgeType()
    {
      var ft = Settings.GetFridgeType(fridgeNumber);

      if (ft == FridgeType.UnknownNoComms || ft == FridgeType.ClassicBlueNoComms)
      {
        Settings.SetFridgeType(fridgeNumber, (int) FridgeType.UnknownNoComms);
        var fridgeType = await DetermineFridgeType();
        Settings.SetFridgeType(fridgeNumber, (int) fridgeType);
        BroadcastDataChanged(true);
      }

      return true;
    }

    /// <summary>
    ///     Used to register and read TX notifications from the satellite by the fridge.
    /// </summary>
    private async Task<bool> ReadCharacteristicsFromFridge(bool force = false)
    {
      try
      {
        // Any failure, including a missing service or a disconnected device, is logged and returns
        // false.
        var service = await Fridge.GetServiceAsync(TX_UUID_SERVICE);
        var characteristic = await service.GetCharacteristicAsync(TX_UUID_CHAR);

        byte[] data = await characteristic.ReadAsync();

        // force skips the hold-off check; otherwise ShouldUpdateUI decides, and it also clears an
        // expired timestamp.
        if (force || ShouldUpdateUI())
        {
          FridgeToAppPacket packet = new FridgeToAppPacket(data);

          processPacketData(packet);

          BroadcastDataChanged();
        }

        // Returns true when the read works even if the packet was held back by the hold-off.
        return true;
      }
      catch (InvalidOperationException iex)
      {
        Log.Warning($"(BluetoothManager) Active Fault Status: " + iex.Message);
        return false;
      }
      catch (Exception ex)
      {
        Log.Warning("(BluetoothManager) Active Fault Status: " + ex.Message);
        return false;
      }
    }

    /// <summary>
    ///     Used to register and read TX notifications from the fridge.
    /// </summary>
    /// <see href="https://github.com/xabre/xamarin-bluetooth-le">GitBub Xabre</see>
    /// <param name="packetToSend">Data to be sent to fridge</param>
    public async Task<bool> WriteDataToFridgeAsync(AppToFridgePacket packetToSend)
    {
      try
      {
        // A null Fridge throws here and ends in the catch below, which returns false.
        var service = await Fridge.GetServiceAsync(UUID_SERVICE);

        if (service == null)
        {
          Log.Error("(WriteDataToFridgeAsync) Unable to get BLE service from fridge");
          return false;
        }

        ICharacteristic writeCharacteristic = await service.GetCharacteristicAsync(UUID_CHAR_WRITE);

        if (writeCharacteristic == null)
        {
          Log.Error("(WriteDataToFridgeAsync) Unable to get write Characteristic from fridge");
          return false;
        }

        bool packetWasWritten = await writeCharacteristic.WriteAsync(packetToSend.GetDataToSend());
        // Stamped after every attempted write whatever its result, which starts the 5 s hold-off
        // for all managers.
        fridgeLastChangeRequestSent = DateTime.Now;

        Log.Verbose($"Packet written to Fridge: {packetWasWritten}");

        return packetWasWritten;
      }
      catch (Exception ex)
      {
        Log.Error($"** ERROR ** Unable to write data to fridge, Exception : {ex.Message}");
        Log.Error($"** ERROR ** Unable to write data to fridge, Data: {packetToSend.ToString()}");
      }

      return false;
    }

    /// <summary>
    /// Detaches the notification handler first so no packet lands after state is cleared, then
    /// clears data, broadcasts, stops the heartbeat and releases the device.
    /// </summary>
    public void DisconnectFromFridge(bool resetFridgeGuid = false)
    {
      Log.Debug("(BluetoothManager) Disconnecting from Fridge");

      if (NotifyDataCharacteristic != null)
      {
        NotifyDataCharacteristic.ValueUpdated -= ReadDataEventHandlerAsync;
      }

      IsConnected = false;
      CurrentData = null;
      previousData = null;
      fridgeLastChangeRequestSent = DateTime.MinValue;
      BroadcastDataChanged();

      HeartbeatTimer.Stop();

      if (BluetoothLECurrent.Adapter != null)
      {
        if (Fridge != null)
        {
          Log.Debug("(BluetoothManager) Disconnect & Dispose of Fridge Device");
          var deviceList = BluetoothLECurrent.Adapter.ConnectedDevices;
          if (deviceList != null)
          {
            // Not awaited, so Dispose and the null assignment follow straight away.
            BluetoothLECurrent.Adapter.DisconnectDeviceAsync(Fridge);
          }

          Fridge.Dispose();
          Fridge = null;
        }

        // The stored GUID is cleared only when an adapter is present.
        if (resetFridgeGuid)
        {
          Settings.SetFridgeGuid(fridgeNumber, null, null);
        }
      }

      // Without a reset the heartbeat runs again and will try to reconnect; with a reset it stays
      // stopped.
      if (!resetFridgeGuid)
      {
        HeartbeatTimer.Start();
      }
    }

    /// <summary>
    /// Tests whether the fridge obeys commands by flipping the dim setting, re-reading after 2 s
    /// and then flipping it back. An unchanged dim value means ClassicBlueOneWay, and a changed one
    /// means ClassicBlackTwoWay.
    /// </summary>
    public async Task<FridgeType> DetermineFridgeType()
    {
      if (GetCurrentData() == null)
      {
        Log.Error("Unable to determine fridgeType without current data!");
        return FridgeType.UnknownNoComms;
      }

      if (GetCurrentData().IsElementsS2Fridge())
      {
        return FridgeType.ElementsTwoWay;
      }

      // For example, if the saved dim value is not SETTING_DIM_OFF, the probe asks for undim and
      // then restores dim; if it is OFF, it asks for dim and then restores undim.
      int origDimValue = GetCurrentData().GetDimValue();

      await SetDimFridgeAsync(origDimValue != FridgePacket.SETTING_DIM_OFF ? false : true);

      await Task.Delay(2000);

      // The comparison below depends on this read replacing CurrentData, because SetDimFridgeAsync
      // has already put the requested dim value into it.
      var success = await ReadCharacteristicsFromFridge(true);

      if (success)
      {
        bool monitorOnly = GetCurrentData().GetDimValue() == origDimValue;

        await SetDimFridgeAsync(origDimValue != FridgePacket.SETTING_DIM_OFF ? true : false);

        if (monitorOnly)
        {
          return FridgeType.ClassicBlueOneWay;
        }
        else
        {
          return FridgeType.ClassicBlackTwoWay;
        }
      }

      return FridgeType.UnknownNoComms;
    }

    /// <summary>
    /// The setters share a pattern: they edit CurrentData in place, force a broadcast that clears
    /// the hold-off, then write. The write starts a new 5 s hold-off, and every setter returns
    /// false when no packet has arrived yet.
    /// </summary>
    public async Task<bool> SetStandby(bool turnStandbyOn)
    {
      FridgeToAppPacket currentPacketData = GetCurrentData();

      if (currentPacketData == null)
      {
        return false;
      }

      currentPacketData.SetStandby(turnStandbyOn);                  // Set standby mode.
      CurrentData = currentPacketData;
      BroadcastDataChanged(true);

      AppToFridgePacket packetToSend = AppToFridgePacket.CreatePacket(AppToFridgePacket.CMD_STANDBY, currentPacketData);    // Packet Containing the properties we wish to write to the fridge
      packetToSend.LogPacketToConsole();
      return await WriteDataToFridgeAsync(packetToSend);
    }

    public async Task<bool> SetTempOnFridgeAsync(double tempInC)
    {
      FridgeToAppPacket currentPacketData = GetCurrentData();

      if (currentPacketData == null)
      {
        return false;
      }

      // A fridge in standby is taken out of it first and given 1 s before the temperature is sent;
      // the standby write result is not checked.
      var currentlyStandby = currentPacketData.IsInStandbyMode();

      if (currentlyStandby)
      {
        await SetStandby(false);

        await Task.Delay(1000);
      }

      // Send TEMP 
      currentPacketData.SetTargetTemp(tempInC);
      CurrentData = currentPacketData;

      BroadcastDataChanged(true);

      AppToFridgePacket packetSettingTemp = AppToFridgePacket.CreatePacketSetTemp(currentPacketData, tempInC);
      return await WriteDataToFridgeAsync(packetSettingTemp);
    }

    public async Task<bool> SetAbsVoltageOnFridgeAsync(int absVoltage)
    {
      FridgeToAppPacket currentPacketData = GetCurrentData();

      if (currentPacketData == null)
      {
        return false;
      }

      currentPacketData.SetAbsVoltageValue(absVoltage);
      CurrentData = currentPacketData;
      BroadcastDataChanged(true);

      // Send abs voltage
      AppToFridgePacket packetSettingVoltage = AppToFridgePacket.CreatePacket(AppToFridgePacket.CMD_ABS, currentPacketData);
      return await WriteDataToFridgeAsync(packetSettingVoltage);
    }

    public async Task<bool> SetDimFridgeAsync(bool dimScreen)
    {
      FridgeToAppPacket currentPacketData = GetCurrentData();

      if (currentPacketData == null)
      {
        return false;
      }

      currentPacketData.SetDimValue(dimScreen);
      CurrentData = currentPacketData;
      BroadcastDataChanged(true);

      // Send Dim state
      AppToFridgePacket packetSettingSetDim = AppToFridgePacket.CreatePacket(AppToFridgePacket.CMD_DIM, currentPacketData);
      return await WriteDataToFridgeAsync(packetSettingSetDim);
    }

    public async Task<bool> SetLidLockEnabledFridgeAsync(bool lidLockEnabled)
    {
      FridgeToAppPacket currentPacketData = GetCurrentData();

      if (currentPacketData == null)
      {
        return false;
      }

      currentPacketData.SetLockEnabled(lidLockEnabled);
      CurrentData = currentPacketData;
      BroadcastDataChanged(true);

      // Send Lock Enabled State
      AppToFridgePacket packetSettingLockEnabled = AppToFridgePacket.CreatePacket(AppToFridgePacket.CMD_LOCK_ENABLED, currentPacketData);
      return await WriteDataToFridgeAsync(packetSettingLockEnabled);
    }

    public async Task<bool> SetLidLockEngagedFridgeAsync(bool lidLockEngaged)
    {
      FridgeToAppPacket currentPacketData = GetCurrentData();

      if (currentPacketData == null)
      {
        return false;
      }

      currentPacketData.SetLockEngaged(lidLockEngaged);
      CurrentData = currentPacketData;
      BroadcastDataChanged(true);

      // Send Lock Engaged State
      AppToFridgePacket packetSettingLockEngaged = AppToFridgePacket.CreatePacket(AppToFridgePacket.CMD_LOCK_ENGAGED, currentPacketData);
      return await WriteDataToFridgeAsync(packetSettingLockEngaged);
    }

    /// <summary>
    /// Unlike the other setters, this saves the unit setting directly and does not broadcast.
    /// </summary>
    public async Task<bool> SetTempUnitsAsync(bool celsius)
    {
      FridgeToAppPacket currentPacketData = GetCurrentData();

      if (currentPacketData == null)
      {
        return false;
      }

      currentPacketData.SetTempUnits(celsius);

      Settings.SetUnitsCelsius(fridgeNumber, celsius);

      AppToFridgePacket packetSettingUnits = AppToFridgePacket.CreatePacket(AppToFridgePacket.CMD_SET_UNITS, currentPacketData);
      return await WriteDataToFridgeAsync(packetSettingUnits);
    }

    /// <summary>
    /// For example, after a write at t = 0, a check at 3 s returns false and one at 6 s returns
    /// true. The reset to MinValue means later checks pass without a time calculation.
    /// </summary>
    public static bool ShouldUpdateUI()
    {
      int msToHoldOffAfterChange = 5000;
      if (fridgeLastChangeRequestSent > (DateTime.Now.AddMilliseconds(-msToHoldOffAfterChange)))
      {
        return false;
      }

      fridgeLastChangeRequestSent = DateTime.MinValue;

      return true;
    }

    public void BroadcastDataChanged(bool forceUpdate = false)
    {
      // A forced update clears the hold-off and broadcasts for any slot; otherwise only the
      // selected fridge's slot broadcasts.
      if (forceUpdate)
      {
        fridgeLastChangeRequestSent = DateTime.MinValue;
      }
      else if (fridgeNumber != Settings.GetCurrentFridgeNumber())
      {
        return;
      }

      // The intent carries no extras and goes only to receivers inside this app process.
      Android.Content.Intent intent = new Android.Content.Intent(NotificationDataDidChange);
      Android.Support.V4.Content.LocalBroadcastManager.GetInstance(Android.App.Application.Context).SendBroadcast(intent);
    }

    public void BroadcastErrorCode(int fridgeNumber, uint errorCode)
    {
      Android.Content.Intent intent = new Android.Content.Intent(NotificationErrorCodeDidChange);
      intent.PutExtra(NotificationFridgeNumberValue, fridgeNumber);
      // The uint is widened to long so any error code fits in the extra.
      intent.PutExtra(NotificationErrorCodeValue, (long)errorCode);

      Android.Support.V4.Content.LocalBroadcastManager.GetInstance(Android.App.Application.Context).SendBroadcast(intent);
    }

    /// <summary>
    /// A null activity falls back to App.CurrentActivity; only fine location (permissions[1]) is
    /// checked and requested, with request code 0, in both branches.
    /// </summary>
    public static void RequestLocationPermission(Android.App.Activity activity)
    {
      Log.Debug("(BluetoothManager) Requesting Location Permission");

      if (activity == null)
      {
        activity = App.CurrentActivity;
      }

      string[] permissions = new string[] { Android.Manifest.Permission.AccessCoarseLocation, Android.Manifest.Permission.AccessFineLocation };
      int REQUEST_LOCATION = 0;

      if (Android.Support.V4.Content.ContextCompat.CheckSelfPermission(activity, permissions[1]) != Android.Content.PM.Permission.Granted)
      {
        if (Android.Support.V4.App.ActivityCompat.ShouldShowRequestPermissionRationale(activity, permissions[1]))
        {
          Android.Support.V4.App.ActivityCompat.RequestPermissions(activity, new string[] { permissions[1] }, REQUEST_LOCATION);
        }
        else
        {
          Android.Support.V4.App.ActivityCompat.RequestPermissions(activity, new string[] { permissions[1] }, REQUEST_LOCATION);
        }
      }
      else
      {
        Log.Info($"(BLEMan) Location Permission: {Android.Support.V4.Content.ContextCompat.CheckSelfPermission(App.CurrentActivity, permissions[1])}");
      }
    }

    /// <summary>
    /// Checks only fine location, and always against App.CurrentActivity.
    /// </summary>
    public static bool ArePermissionsGranted()
    {
      string[] permissions = new string[] { Android.Manifest.Permission.AccessCoarseLocation, Android.Manifest.Permission.AccessFineLocation };

      if (Android.Support.V4.Content.ContextCompat.CheckSelfPermission(App.CurrentActivity, permissions[1]) != Android.Content.PM.Permission.Granted)
      {
        return false;
      }
      else
      {
        return true;
      }
    }

    /// <summary>
    /// Only On counts, so states such as turning on report false.
    /// </summary>
    public bool IsBluetoothEnabled()
    {
      return BluetoothLECurrent.State == BluetoothState.On;
    }

    /// <summary>
    /// Stamped in processPacketData when AC cut-in clears; MinValue means it has never happened.
    /// </summary>
    private DateTime fridgeChangeACVoltageTime = DateTime.MinValue;

    /// <summary>
    /// For example, with a stamp at t = 0 this returns true until 15 s have passed and false after
    /// that.
    /// </summary>
    public bool IgnoreACUpdate()
    {
      int msToHoldOffAfterChange = 15000;
      if (fridgeChangeACVoltageTime == DateTime.MinValue)
      {
        return false;
      }

      if (fridgeChangeACVoltageTime > (DateTime.Now.AddMilliseconds(-msToHoldOffAfterChange)))
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Checks the GPS provider only; any exception, including a null location manager, leaves the
    /// default of true.
    /// </summary>
    public bool IsLocationServicesEnabled()
    {
      Android.Locations.LocationManager locationManager = Android.App.Application.Context.GetSystemService(Android.Content.Context.LocationService)
        as Android.Locations.LocationManager;

      bool gpsEnabled = true;

      try
      {
        gpsEnabled = locationManager.IsProviderEnabled(Android.Locations.LocationManager.GpsProvider);
      }
      catch (Exception)
      {
      }

      return gpsEnabled;
    }
  }
}
