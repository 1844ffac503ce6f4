/*
 * Shows and edits the settings of one numbered fridge, sending changes over Bluetooth through the
 * FridgeBleManager instance for that number and keeping local names and mode temperatures in
 * Settings. The shared load step builds the controls and wires their handlers, the native load
 * step lays them out in a scrolling column and subscribes updateUI to data-changed broadcasts, and
 * the unload steps undo both. updateUI redraws every control from the live packet, the stored
 * comms direction and the fridge type, so it runs again whenever new data arrives or a connection
 * completes. Connecting is a chain: a permission check, then a scan, then picking a fridge, then a
 * PIN check, and finally the connect call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using MIDEREX.LINX.FridgeModule.FridgeComms;
using MIDEREX.LINX.FridgeModule.FridgeComms.Packets;
using MIDEREX.LINX.FridgeModule.Models;
using MIDEREX.LINX.FridgeModule.Views;
using Plugin.BLE.Abstractions.Contracts;
using WelbeBex.Xplat;
using WelbeBex.Xplat.UI;
using WelbeBex.Xplat.UI.Droid;

namespace MIDEREX.LINX.FridgeModule.Controllers
{
    /// <summary>
    /// One controller serves one fridge slot, and every Settings call and every
    /// FridgeBleManager.Instance call here is keyed by that slot.
    /// </summary>
    public class FridgeSettingsController : ViewController
    {
        /// <summary>
        /// Slot number passed to Settings and FridgeBleManager.Instance so that each call reaches
        /// the same fridge's data and connection.
        /// </summary>
        private int fridgeNumber;

        #region Properties

        private TextFieldEx fridgeNameText;
        private DropDownButton bluetoothConnectButton;
        private DropDownButton bluetoothDisconnectButton;
        private FridgeLineItem temperatureUnitsLine;
        private SegmentedOptionItem temperatureUnitsSegment;
        private FridgeLineItem absVoltageLine;
        private SegmentedOptionItem absVoltageSegment;
        private SegmentedOptionItem displayBrightnessSegment;
        private SegmentedOptionItem lidLockSegment;
        private ModeSettingsOption mode1SettingsOption;
        private ModeSettingsOption mode2SettingsOption;
        private ModeSettingsOption mode3SettingsOption;
        private DropDownButton deleteFridgeButton;
        /// <summary>
        /// Set while a lid lock is being disengaged so that data broadcasts arriving during the
        /// change don't redraw controls from packets sent before it; updateUI returns at once while
        /// this is true.
        /// </summary>
        private bool ignoreUIUpdates;
        /// <summary>
        /// Created in OnViewLoadedNative and unregistered in OnViewUnloadedNative; each broadcast
        /// it receives calls updateUI.
        /// </summary>
        private DataChangedReceiver dataChangedReceiver;

        #endregion

        #region Lifecycle

        public FridgeSettingsController(Activity activity, int fridgeNumber)
            : base(activity)
        {
            this.fridgeNumber = fridgeNumber;
            Title = Strings.FridgeSettingsTitle;
            // The info button is the only navigation action added here, and tapping it opens the
            // app information screen through InfoTapped.
            NavigationItem.RightBarButtonItem = new XBarButtonItem { Image = Image.FromBundle("info_button") };
            NavigationItem.RightBarButtonItem.Actioned += InfoTapped;
        }


        /// <summary>
        /// Hides the base controller's close button for this screen.
        /// </summary>
        public override bool CloseButtonEnabled => false;

        /// <summary>
        /// Creates every control and attaches its handlers. Each subscription made here has a
        /// matching removal in OnViewUnloadedShared, so a handler added here must also be removed
        /// there.
        /// </summary>
        public override void OnViewLoadedShared()
        {
            base.OnViewLoadedShared();


            fridgeNameText = CreateView<TextFieldEx>(view =>
            {
                view.BorderWidth = 0;
                view.BackgroundColour = BrandColour.MediumGrey;
                view.TextColour = BrandColour.LightText;
                view.Font = SystemFont.Medium(BrandFont.Medium);
                // Shows the stored name. An edited name is written back only in
                // OnViewDisappearingShared.
                view.Text = Settings.GetFridgeName(fridgeNumber);
            });

            bluetoothConnectButton = CreateView<DropDownButton>(view =>
            {
                view.Icon.IsHidden = true;
                view.Button.Font = SystemFont.Regular(BrandFont.Medium);
                view.Button.Actioned += ConnectButtonTapped;
            });

            bluetoothDisconnectButton = CreateView<DropDownButton>(view =>
            {
                // Starts disabled; updateUI enables it only while a fridge is connected.
                view.IsEnabled = false;
                view.Icon.IsHidden = true;
                view.Button.Text = Strings.FridgeSettingsDisconnect;
                view.Button.Font = SystemFont.Regular(BrandFont.Medium);
                view.Button.Actioned += DisconnectButtonTapped;
            });

            // Read-only row that shows the temperature units in place of the segment.
            // updateLayoutForDirection decides which of the two is visible.
            temperatureUnitsLine = CreateView<FridgeLineItem>(view =>
            {
                view.BackgroundColour = BrandColour.MediumGrey;
                view.TitleText.Text = Strings.TempUnitsLabel;
                view.TitleText.Font = SystemFont.Regular(BrandFont.Medium);
                view.DescriptionText.Text = Strings.DegreesCelsius;
                view.DescriptionText.Font = SystemFont.Regular(BrandFont.Medium);
                view.DescriptionText.TextColour = BrandColour.ThemeColour;
            });

            temperatureUnitsSegment = CreateView<SegmentedOptionItem>(view =>
            {
                view.ValueChanged += TempUnitsChanged;
                view.Label.Text = Strings.TempUnitsLabel;
                view.SetItems(new[]
                {
                    Strings.DegreesCelsius,
                    Strings.DegreesFahrenheit,
                });

                // The segment order matters: updateUI maps Celsius to index 0, and
                // TempUnitsChanged sends index 0 as Celsius.
                view.SelectedSegment = 0;
            });

            absVoltageLine = CreateView<FridgeLineItem>(view =>
            {
                view.BackgroundColour = BrandColour.MediumGrey;
                view.TitleText.Text = Strings.FridgeSettingsAbsVoltageTitle;
                view.TitleText.Font = SystemFont.Regular(BrandFont.Medium);
                view.DescriptionText.Text = Strings.FridgeSettingsAbsVoltageLow;
                view.DescriptionText.Font = SystemFont.Regular(BrandFont.Medium);
                view.DescriptionText.TextColour = BrandColour.ThemeColour;
            });

            absVoltageSegment = CreateView<SegmentedOptionItem>(view =>
            {
                view.ValueChanged += AbsVoltageChanged;
                view.Label.Text = Strings.FridgeSettingsAbsVoltageTitle;
                // The order Low, Med, High is taken as the packet's ABS value, because both
                // updateUI and AbsVoltageChanged use the segment index directly as that value.
                view.SetItems(new[]
                {
                    Strings.FridgeSettingsAbsVoltageLow,
                    Strings.FridgeSettingsAbsVoltageMed,
                    Strings.FridgeSettingsAbsVoltageHigh,
                });

                view.SelectedSegment = 0;
            });

            displayBrightnessSegment = CreateView<SegmentedOptionItem>(view =>
            {
                view.ValueChanged += BrightnessChanged;
                view.Label.Text = Strings.FridgeSettingsBrightnessTitle;
                // Index 0 (Low) means the display is dimmed: updateUI selects 0 when the dim
                // setting is on, and BrightnessChanged sends index 0 as dim on.
                view.SetItems(new[]
                {
                    Strings.FridgeSettingsBrightnessLow,
                    Strings.FridgeSettingsBrightnessHigh,
                });

                view.SelectedSegment = 0;
            });

            lidLockSegment = CreateView<SegmentedOptionItem>(view =>
            {
                view.ValueChanged += LidLockEnabledChanged;
                view.Label.Text = Strings.FridgeSettingsLockTitle;
                // Index 1 means the lid lock is enabled, matching updateUI and
                // LidLockEnabledChanged.
                view.SetItems(new[]
                {
                    Strings.FridgeSettingsLockDisabled,
                    Strings.FridgeSettingsLockEnabled,
                });

                view.SelectedSegment = 0;
            });


            // The three mode rows differ only in their mode number (1 to 3), which is passed to
            // Settings for the name and to the tap handler for the value.
            mode1SettingsOption = CreateView<ModeSettingsOption>(view =>
            {
                view.modeNameText.Font = SystemFont.Regular(BrandFont.Medium);
                view.modeNameText.Text = Settings.GetModeName(fridgeNumber, 1);

                view.modeValueButton.Actioned += SetMode1Value;
            });

            mode2SettingsOption = CreateView<ModeSettingsOption>(view =>
            {
                view.modeNameText.Font = SystemFont.Regular(BrandFont.Medium);
                view.modeNameText.Text = Settings.GetModeName(fridgeNumber, 2);

                view.modeValueButton.Actioned += SetMode2Value;
            });

            mode3SettingsOption = CreateView<ModeSettingsOption>(view =>
            {
                view.modeNameText.Font = SystemFont.Regular(BrandFont.Medium);
                view.modeNameText.Text = Settings.GetModeName(fridgeNumber, 3);

                view.modeValueButton.Actioned += SetMode3Value;
            });

            deleteFridgeButton = CreateView<DropDownButton>(view =>
            {
                view.IsEnabled = true;
                view.Icon.IsHidden = true;
                view.Button.Text = Strings.FridgeSettingsDelete;
                view.Button.Font = SystemFont.Regular(BrandFont.Medium);
                view.Button.Actioned += DeleteButtonTapped;
            });

            (Activity as BaseActivity).RequestPermissionsResult += SettingsRequestPermissionsResult;
            // Draws the first state from whatever connection and packet the manager already holds,
            // before any broadcast arrives.
            updateUI();
        }

        public override void OnAfterViewLoadedShared()
        {
            base.OnAfterViewLoadedShared();
        }

        /// <summary>
        /// Removes every handler attached in OnViewLoadedShared so the controls no longer call back
        /// into this controller. The info button handler added in the constructor is left attached.
        /// </summary>
        public override void OnViewUnloadedShared()
        {
            bluetoothConnectButton.Button.Actioned -= ConnectButtonTapped;
            bluetoothDisconnectButton.Button.Actioned -= DisconnectButtonTapped;

            absVoltageSegment.ValueChanged -= AbsVoltageChanged;
            displayBrightnessSegment.ValueChanged -= BrightnessChanged;
            lidLockSegment.ValueChanged -= LidLockEnabledChanged;
            temperatureUnitsSegment.ValueChanged -= TempUnitsChanged;

            deleteFridgeButton.Button.Actioned -= DeleteButtonTapped;

            mode1SettingsOption.modeValueButton.Actioned -= SetMode1Value;
            mode2SettingsOption.modeValueButton.Actioned -= SetMode2Value;
            mode3SettingsOption.modeValueButton.Actioned -= SetMode3Value;
            (Activity as BaseActivity).RequestPermissionsResult -= SettingsRequestPermissionsResult;

            //Remove the fridges data change reminder
            FridgeBleManager.Instance(fridgeNumber).BroadcastDataChanged(false);
            // Called last, after this controller has released its own subscriptions.
            base.OnViewUnloadedShared();
        }

        /// <summary>
        /// Saves the fridge name and the three mode names each time the screen goes away, so edits
        /// typed into these fields persist only through this step.
        /// </summary>
        public override void OnViewDisappearingShared(bool animated)
        {
            Settings.SetFridgeName(fridgeNumber, fridgeNameText.Text);
            Settings.SetModeName(fridgeNumber, 1, mode1SettingsOption.modeNameText.Text);
            Settings.SetModeName(fridgeNumber, 2, mode2SettingsOption.modeNameText.Text);
            Settings.SetModeName(fridgeNumber, 3, mode3SettingsOption.modeNameText.Text);
            base.OnViewDisappearingShared(animated);
        }

        #endregion

        #region Events

        /// <summary>
        /// Subscribed in OnViewLoadedShared to the activity's permission results, so that a connect
        /// attempt blocked by missing permissions can continue once the user grants them.
        /// </summary>
        private void SettingsRequestPermissionsResult(object sender, BaseActivity.RequestPermissionsResultEventArgs e)
        {
            // Connecting resumes only for location-permission results, and only once every
            // permission the manager needs has been granted. Only the first requested permission's
            // name is checked; an interrupted request delivers no permissions and is ignored.
            if (e.Permissions.Length > 0 && e.Permissions[0].Contains("_LOCATION")
                && FridgeBleManager.ArePermissionsGranted())
            {
                Connect();
            }
        }

        #endregion

        #region Data Mgmt

        /// <summary>
        /// Redraws the whole screen. connected needs both a live link and a known fridge, and the
        /// editable device settings also need a packet that passes IsValid. When that fails, the
        /// device-setting controls are disabled and their descriptions cleared. The mode rows still
        /// show their stored values.
        /// </summary>
        private void updateUI()
        {
            if (ignoreUIUpdates)
            {
                return;
            }

            FridgeBleManager bleInstance = FridgeBleManager.Instance(fridgeNumber);

            // Both parts are needed, because the connect button label below reads Fridge.Name once
            // connected is true.
            bool connected = bleInstance.IsConnected && bleInstance.Fridge != null;
            FridgeToAppPacket currentData = bleInstance.GetCurrentData();
            bool uiEnabled = connected && (currentData != null) && currentData.IsValid();

            int commsDirection = Settings.GetCommsDirection(fridgeNumber);

            if (!connected)
            {
                bluetoothConnectButton.Button.Text = Strings.FridgeSettingsConnect;
            }
            else
            {
                // A connected fridge without a name gets the generic connected label, so the label
                // never shows a blank name.
                bluetoothConnectButton.Button.Text = (bleInstance.Fridge.Name != null)
                ? Strings.FridgeSettingsConnectedTo + " " + bleInstance.Fridge.Name
                : Strings.FridgeSettingsConnected;
            }
            // Exactly one of Connect and Disconnect is enabled at any time, and their tap handlers
            // check this flag before they act.
            bluetoothConnectButton.IsEnabled = !connected;
            bluetoothDisconnectButton.IsEnabled = connected;

            if (uiEnabled)
            {
                absVoltageSegment.IsEnabled = true;
                int absVoltage = currentData.GetAbsValue();
                // The raw ABS value becomes the segment index, so value 2 selects the third
                // segment (High).
                absVoltageSegment.SelectedSegment = absVoltage;
                switch (absVoltage)
                {
                    // Any value that is neither medium nor high, including values outside the
                    // known range, is shown as Low.
                    default:
                        absVoltageLine.DescriptionText.Text = Strings.FridgeSettingsAbsVoltageLow;
                        break;
                    case FridgePacket.SETTING_ABS_MEDIUM:
                        absVoltageLine.DescriptionText.Text = Strings.FridgeSettingsAbsVoltageMedLong;
                        break;
                    case FridgePacket.SETTING_ABS_HIGH:
                        absVoltageLine.DescriptionText.Text = Strings.FridgeSettingsAbsVoltageHigh;
                        break;
                }
                absVoltageLine.IsEnabled = true;

                // The segment is enabled only for fridge types that have brightness control. It
                // still shows the packet's dim value either way.
                displayBrightnessSegment.IsEnabled = isBrightnessSupported();

                int dim = currentData.GetDimValue();
                // Dim on selects segment 0 (Low); any other value selects segment 1 (High).
                displayBrightnessSegment.SelectedSegment = dim == FridgePacket.SETTING_DIM_ON ? 0 : 1;

                lidLockSegment.IsEnabled = isLidLockSupported();
                bool isLockEnabled = currentData.GetLockEnabled() == FridgePacket.SETTING_LOCK_ENABLED_YES;
                lidLockSegment.SelectedSegment = isLockEnabled ? 1 : 0;

                temperatureUnitsLine.DescriptionText.Text = Settings.DegreesTempUnitsCharacter(fridgeNumber);
                temperatureUnitsLine.IsEnabled = true;
                temperatureUnitsSegment.IsEnabled = true;
                // Celsius selects index 0 and any other value selects index 1 (Fahrenheit).
                temperatureUnitsSegment.SelectedSegment = currentData.GetTempUnits() == FridgePacket.SETTING_UNITS_CELSIUS ? 0 : 1;
            }
            else
            {
                // Without valid data the read-only rows are blanked rather than left showing the
                // last known values.
                absVoltageLine.DescriptionText.Text = "";
                absVoltageLine.IsEnabled = false;
                absVoltageSegment.IsEnabled = false;
                displayBrightnessSegment.IsEnabled = false;
                lidLockSegment.IsEnabled = false;

                temperatureUnitsLine.DescriptionText.Text = "";
                temperatureUnitsLine.IsEnabled = false;
                temperatureUnitsSegment.IsEnabled = false;
            }

            // Stored mode values are rounded for display with Math.Round's default to-even rule,
            // so 3.5 shows as 4 and 2.5 shows as 2.
            mode1SettingsOption.modeValueButton.Text = ((int)Math.Round(Settings.GetModeValue(fridgeNumber, 1))).ToString();
            mode1SettingsOption.modeUnitsLabel.Text = Settings.DegreesTempUnitsCharacter(fridgeNumber);

            mode2SettingsOption.modeValueButton.Text = ((int)Math.Round(Settings.GetModeValue(fridgeNumber, 2))).ToString();
            mode2SettingsOption.modeUnitsLabel.Text = Settings.DegreesTempUnitsCharacter(fridgeNumber);

            mode3SettingsOption.modeValueButton.Text = ((int)Math.Round(Settings.GetModeValue(fridgeNumber, 3))).ToString();
            mode3SettingsOption.modeUnitsLabel.Text = Settings.DegreesTempUnitsCharacter(fridgeNumber);

            // Mode temperatures can be changed only with valid live data and comms direction 2.
            // Other directions show the stored values read-only.
            mode1SettingsOption.IsEnabled = uiEnabled && (commsDirection == 2);
            mode2SettingsOption.IsEnabled = uiEnabled && (commsDirection == 2);
            mode3SettingsOption.IsEnabled = uiEnabled && (commsDirection == 2);

            // These two calls run last. updateLayoutFromType sets the enabled state of the ABS,
            // brightness and lid-lock segments again, so its result replaces what was set above
            // for those three.
            updateLayoutForDirection(commsDirection);
            updateLayoutFromType();
        }

        /// <summary>
        /// Enables the ABS, brightness and lid-lock segments from the link state and the stored
        /// comms direction alone. A direction of 0 or below counts as not connected even when the
        /// link is up. This check does not look at packet validity or the Fridge object.
        /// </summary>
        private void updateLayoutFromType()
        {
            int commsDirection = Settings.GetCommsDirection(fridgeNumber);

            FridgeBleManager bleInstance = FridgeBleManager.Instance(fridgeNumber);
            bool connected = bleInstance.IsConnected && commsDirection > 0;

            absVoltageSegment.IsEnabled = connected;
            displayBrightnessSegment.IsEnabled = connected && isBrightnessSupported();
            lidLockSegment.Enabled = connected && isLidLockSupported();
        }

        /// <summary>
        /// True only for the two fridge types listed. Every other type, including unknown ones,
        /// gets a disabled brightness segment.
        /// </summary>
        private bool isBrightnessSupported()
        {
            var fridgeType = Settings.GetFridgeType(fridgeNumber);

            return fridgeType == FridgeType.ClassicBlackTwoWay || fridgeType == FridgeType.ElementsTwoWay;
        }

        /// <summary>
        /// Only one fridge type supports the lid lock.
        /// </summary>
        private bool isLidLockSupported()
        {
            var fridgeType = Settings.GetFridgeType(fridgeNumber);

            return fridgeType == FridgeType.ElementsTwoWay;
        }

        #endregion

        #region Events

        /// <summary>
        /// Acts only while the row is enabled, which updateUI allows only with valid data and comms
        /// direction 2. The sender is the value button, so the chosen temperature can be written
        /// straight back to it.
        /// </summary>
        private void SetMode1Value(object sender, EventArgs e)
        {
            if (mode1SettingsOption.IsEnabled)
            {
                PromptFridgeMode(1, (ITextButton)sender);
            }
        }

        private void SetMode2Value(object sender, EventArgs e)
        {
            if (mode2SettingsOption.IsEnabled)
            {
                PromptFridgeMode(2, (ITextButton)sender);
            }
        }

        private void SetMode3Value(object sender, EventArgs e)
        {
            if (mode3SettingsOption.IsEnabled)
            {
                PromptFridgeMode(3, (ITextButton)sender);
            }
        }

        /// <summary>
        /// Asks for a new temperature for one mode, starting from the stored value rounded as in
        /// updateUI. The result is saved and shown only when it differs from that starting value,
        /// so picking the same number writes nothing.
        /// </summary>
        private async Task PromptFridgeMode(int modeNumber, ITextButton textButton)
        {
            HideKeyboard();

            // Only the link flag is checked here, not packet validity. Without a link, the attempt
            // is logged and nothing is shown to the user.
            if (!FridgeBleManager.Instance(fridgeNumber).IsConnected)
            {
                Log.Error("Unable to set temp when no fridge connected");
                return;
            }

            var initialValue = (int)Math.Round(Settings.GetModeValue(fridgeNumber, modeNumber));
            int selectedTemp = await new SelectTempAlert(Activity, this, initialValue, fridgeNumber).SelectTempPrompt();
            if (initialValue != selectedTemp)
            {
                Settings.SetModeValue(fridgeNumber, modeNumber, selectedTemp);
                // Updates this one button directly instead of redrawing the whole screen with
                // updateUI.
                textButton.Text = selectedTemp.ToString();
            }
        }

        /// <summary>
        /// Shows the PIN entry prompt and returns what was typed. PromptToSelectFridge stores the
        /// result as the connect code.
        /// </summary>
        private async Task<string> PromptFridgePin()
        {
            HideKeyboard();

            return await new EnterPinAlert(Activity, this).EnterPinPrompt();
        }

        private async void AbsVoltageChanged(object sender, EventArgs e)
        {
            HideKeyboard();
            // Sends the selected index as the ABS value: 0, 1 or 2 for Low, Med and High.
            await FridgeBleManager.Instance(fridgeNumber).SetAbsVoltageOnFridgeAsync(absVoltageSegment.SelectedSegment);
        }

        private async void BrightnessChanged(object sender, EventArgs e)
        {
            HideKeyboard();
            // Segment 0 (Low) sends dim on, and segment 1 sends dim off.
            await FridgeBleManager.Instance(fridgeNumber).SetDimFridgeAsync(displayBrightnessSegment.SelectedSegment == 0);
        }

        /// <summary>
        /// Sends the lid-lock enabled flag. Turning the lock off while it is engaged first unlocks
        /// the lid, pausing UI updates so the segment isn't redrawn in between.
        /// </summary>
        private async void LidLockEnabledChanged(object sender, EventArgs e)
        {
            HideKeyboard();

            FridgeBleManager bleInstance = FridgeBleManager.Instance(fridgeNumber);

            bool connected = bleInstance.IsConnected && bleInstance.Fridge != null;
            FridgeToAppPacket currentData = bleInstance.GetCurrentData();
            // Same checks as updateUI. IsLockEngaged is read only when these pass, so a missing or
            // invalid packet skips the unlock step.
            bool uiEnabled = connected && (currentData != null) && currentData.IsValid();

            var enableLock = lidLockSegment.SelectedSegment == 1;

            if (!enableLock && uiEnabled && currentData.IsLockEngaged())
            {
                // We must first disengage the lid lock prior to disabling it.
                ignoreUIUpdates = true;

                // Sent before the enabled flag below, so the lid is unlocked first and the lock is
                // only then turned off.
                await bleInstance.SetLidLockEngagedFridgeAsync(false);

                // Wait for fridge to open lid lock.
                await Task.Delay(1000);

                // Scheduled instead of awaited, so the enabled flag below goes out without
                // waiting. UI updates resume, and the screen is redrawn from fresh data once this
                // callback runs.
                Async.DoAfter(1, () => {
                    ignoreUIUpdates = false;
                    updateUI();
                });
            }

            // Runs on every change. For an engaged lock it runs after the unlock command and the
            // 1000 ms wait.
            await bleInstance.SetLidLockEnabledFridgeAsync(enableLock);
        }

        private async void TempUnitsChanged(object sender, EventArgs e)
        {
            HideKeyboard();
            await FridgeBleManager.Instance(fridgeNumber).SetTempUnitsAsync(temperatureUnitsSegment.SelectedSegment == 0);
        }

        /// <summary>
        /// Asks for confirmation. On Yes it disconnects first and then leaves the screen. The
        /// fridge entry is removed only when Settings counts more than one fridge, so the last
        /// fridge stays stored but disconnected.
        /// </summary>
        private void DeleteButtonTapped(object sender, EventArgs e)
        {
            HideKeyboard();
            new Alert
            {
                Mode = AlertMode.Notification,
                Title = Strings.FridgeSettingsDeletePrompt,
                PrimaryButton = new Alert.Button { Label = Strings.AlertButtonLabelYes, Handler = () =>
                {
                    FridgeBleManager.Instance(fridgeNumber).DisconnectFromFridge(true);
                    if(Settings.GetNumberOfFridges(true) > 1)
                    {
                        Settings.RemoveFridge(fridgeNumber);
                    }
                    NavigationController.PopController(true);
                }},
                SecondaryButtons = new Alert.Button[] { Strings.AlertButtonLabelNo },
                Cancellable = true
            }.Open(this);
        }

        /// <summary>
        /// Taps are acted on only while the button is enabled, which updateUI ties to a live
        /// connection.
        /// </summary>
        private void DisconnectButtonTapped(object sender, EventArgs e)
        {
            if (bluetoothDisconnectButton.Enabled)
            {
                HideKeyboard();
                FridgeBleManager.Instance(fridgeNumber).DisconnectFromFridge(true);
            }
        }

        /// <summary>
        /// Same enabled check as the disconnect button; the button is enabled only while no fridge
        /// is connected.
        /// </summary>
        private async void ConnectButtonTapped(object sender, EventArgs e)
        {
            if (bluetoothConnectButton.Enabled)
            {
                HideKeyboard();
                await Connect();
            }
        }

        /// <summary>
        /// Parameterless form used as the Retry handler of the no-fridge-found alert. It does not
        /// check whether the connect button is enabled.
        /// </summary>
        private async void ConnectButtonTapped()
        {
            HideKeyboard();
            await Connect();
        }

        /// <summary>
        /// Starts a connection attempt. Missing permissions open the permission prompt and stop
        /// here; SettingsRequestPermissionsResult calls this again once location permission is
        /// granted. Otherwise it scans while a waiting alert is shown, then either offers a retry
        /// or hands the found names to PromptToSelectFridge.
        /// </summary>
        private async Task Connect()
        {
            if (!FridgeBleManager.ArePermissionsGranted())
            {
                var controller = new PermissionPromptController(Activity);
                PresentController(controller, true);
                return;
            }

            // Not cancellable, so it stays up until Alert.Close below or until one of the error
            // alerts opens.
            new Alert
            {
                Mode = AlertMode.Waiting,
                Title = Strings.SettingsScanningFridge,
                Message = "",
                Cancellable = false
            }.Open(this);

            Log.Debug("(Connect) Scan Button Tapped");

            try
            {
                //If we have permissions scan for devices
                await FridgeBleManager.Instance(fridgeNumber).ScanForDevicesAsync();
            }
            catch (BluetoothNotEnabledException ble)
            {
                // Bluetooth being off ends the attempt here with an explanation, and the results
                // are never read.
                Log.Error("Failed to connect: " + ble.Message);
                new Alert
                {
                    Mode = AlertMode.Notification,
                    Title = Strings.BluetoothNotEnabledTitle,
                    Message = Strings.BluetoothNotEnabled,
                    PrimaryButton = Strings.AlertButtonLabelOK,
                    Cancellable = false
                }.Open(this);
                return;
            }
            catch (LocationServicesNotEnabledException las)
            {
                Log.Error("LocationServicesDisabled, Failed to connect: " + las.Message);
                // The user is offered the system location settings instead of a retry.
                PromptToEnableLocationServices();
                return;
            }
            catch (Exception e)
            {
                // Any other scan exception is only logged, and the code goes on to read whatever
                // devices were found.
                Log.Verbose("(Connect) Finished searching for devices: " + e.Message);
            }

            Alert.Close();

            if (FridgeBleManager.ArePermissionsGranted())
            {
                try
                {
                    // Names are taken in FridgeDeviceList order, which PromptToSelectFridge relies
                    // on when it maps a picked button back to a device.
                    var items = FridgeBleManager.Instance(fridgeNumber).FridgeDeviceList.Select(item => item.Name).ToList();
                    if (items == null || items.Count == 0)
                    {
                        new Alert
                        {
                            Mode = AlertMode.Notification,
                            Title = Strings.SettingsNoFridgeFound,
                            Message = "",
                            PrimaryButton = new Alert.Button { Label = Strings.AlertButtonLabelRetry, Handler = ConnectButtonTapped },
                            SecondaryButtons = new Alert.Button[] { Strings.AlertButtonLabelOK },
                            Cancellable = true
                        }.Open(this);
                    }
                    else if (items.Count > 0)
                    {
                        // Runs after the waiting alert has been closed above, and the returned
                        // task is not awaited, so Connect finishes before the choice is made.
                        Async.DoAfter(0.5, () =>
                            PromptToSelectFridge(items)
                        );
                    }
                }
                catch (Plugin.BLE.Abstractions.Exceptions.DeviceConnectionException e)
                {
                    Log.Info("(Connect) Could not connect - Device Connection Exception " + e.Message);
                    return;
                }
                catch (Plugin.BLE.Abstractions.Exceptions.DeviceDiscoverException e)
                {
                    Log.Info("(Connect) Adapter in wrong state: " + e.Message);
                }
                catch (Exception e)
                {
                    // An exception whose message is exactly "BluetoothOff" gets its own warning;
                    // every other exception is logged with its source.
                    if (e.Message.Equals("BluetoothOff"))
                    {
                        Log.Warning("(Connect) Bluetooth Off exception caught");
                        return;
                    }
                    Log.Warning("(Connect) Exception: " + e.Source + " " + e.Message);
                }
            }
            else
            {
                Log.Info("(Connect) Bluetooth permission required");
            }
        }

        /// <summary>
        /// Picks the device to use. One result asks for a yes or no, and several results list each
        /// name as a button. The chosen device is then checked with a PIN if needed and connected,
        /// and on success the screen is redrawn.
        /// </summary>
        private async Task PromptToSelectFridge(IList<string> items)
        {
            if (items.Count == 1)
            {
                var alert = new Alert
                {
                    Mode = AlertMode.Notification,
                    Title = Strings.SettingsFridgeFound,
                    Message = items[0],
                    PrimaryButton = Strings.FridgeSettingsConnect,
                    SecondaryButtons = new Alert.Button[] { Strings.AlertButtonLabelCancel },
                    Cancellable = false
                };

                int result = await alert.OpenAsync(Activity);
                // Button indices come from OpenAsync: the primary Connect button is 0, and the
                // Cancel secondary button is 1.
                if (result == 1) // Cancel
                {
                    return;
                }

                // With a single result, the first device in FridgeDeviceList is the one that was
                // named in the alert.
                FridgeBleManager.Instance(fridgeNumber).SetSelectedFridge(FridgeBleManager.Instance(fridgeNumber).FridgeDeviceList[0]);
            }
            else if (items.Count > 1)
            {
                IEnumerable<Alert.Button> buttons = items.Select(item => new Alert.Button { Label = item });

                var alert = new Alert
                {
                    Mode = AlertMode.Notification,
                    Title = Strings.SettingsMultipleFridges,
                    Message = Strings.SettingsSelectFridge,
                    PrimaryButton = Strings.AlertButtonLabelCancel,
                    SecondaryButtons = buttons.ToArray(),
                    Cancellable = false
                };

                var index = await alert.OpenAsync(Activity);
                // Cancel is the primary button at index 0, so the fridge buttons start at 1 and
                // index - 1 picks the device: with three fridges found, tapping the second name
                // returns 2 and selects FridgeDeviceList[1].
                if (index == 0) // Cancel
                {
                    return;
                }
                try
                {
                    var selectedFridge = FridgeBleManager.Instance(fridgeNumber).FridgeDeviceList[index - 1];
                    FridgeBleManager.Instance(fridgeNumber).SetSelectedFridge(selectedFridge);
                }
                catch (ArgumentOutOfRangeException e)
                {
                    Log.Error("Selected fridge index out of range of found devices " + e.Message);
                    return;
                }
            }

            // When the stored code fails validation, it is cleared and the user is asked for a
            // PIN. One wrong entry clears the stored fridge identity and the selection and ends
            // the attempt, with no retry offered.
            if(!Settings.ValidateDeviceCode(fridgeNumber))
            {
                Settings.SetConnectCode(fridgeNumber, "");
                var code = await PromptFridgePin();
                Settings.SetConnectCode(fridgeNumber, code);
                if(!Settings.ValidateDeviceCode(fridgeNumber))
                {
                    Settings.SetFridgeGuid(fridgeNumber, null, null);
                    new Alert
                    {
                        Mode = AlertMode.Notification,
                        Title = Strings.PinCodeIncorrect,
                        PrimaryButton = Strings.AlertButtonLabelOK,
                        Cancellable = true
                    }.Open(this);
                    FridgeBleManager.Instance(fridgeNumber).SetSelectedFridge(null);
                    return;
                }
            }

            // Called only after a device has been selected and its code accepted. A false result
            // is just logged and leaves the screen unchanged.
            var isConnected = await FridgeBleManager.Instance(fridgeNumber).ConnectToFridgeAsync();
            if (isConnected)
            {
                updateUI();
            }
            else
            {
                Log.Info("(ScanController) Could not connect - Connected returned false");
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Opens the app information screen inside its own navigation stack, presented over this
        /// one.
        /// </summary>
        private void InfoTapped(object sender, EventArgs e)
        {
            var controller = new AppInfoController(Activity);
            PresentController(new NavigationController(Activity, controller), true);
        }

        #endregion

        #region Lifecycle

        /// <summary>
        /// Subscribes updateUI to the manager's data-changed local broadcast and builds the native
        /// layout: a scroll view holding a vertical list of every control in screen order.
        /// </summary>
        public override void OnViewLoadedNative()
        {
            base.OnViewLoadedNative();

            //set up the Androidevents _______________________________________
            dataChangedReceiver = new DataChangedReceiver();
            dataChangedReceiver.DataUpdatedEvent += updateUI;
            Android.Support.V4.Content.LocalBroadcastManager.GetInstance(Activity).RegisterReceiver(dataChangedReceiver, new IntentFilter(FridgeBleManager.NotificationDataDidChange));


            // Making the root view focusable lets HideKeyboard move focus off the name field by
            // giving focus to this view.
            View.Focusable = true;
            View.FocusableInTouchMode = true;

            var scrollView = new ScrollView(Activity);
            // this needs adding in order for the scroll to not hide under the nav bar
            View.AddView(scrollView, LayoutUtils.MatchParent, LayoutUtils.MatchParent, config => config.TopMargin = 48.dp());

            var linearLayout = new Android.Widget.LinearLayout(Activity);
            linearLayout.Orientation = Android.Widget.Orientation.Vertical;
            // Wrapping its content lets the list grow taller than the screen and scroll.
            scrollView.AddView(linearLayout, LayoutUtils.MatchParent, LayoutUtils.WrapContent, config =>
            {
            });

            // The full-width background strip uses the text field's colour, so the row looks solid
            // while the field itself only wraps its text.
            var nameTextBackground = new FrameLayout(Activity);
            nameTextBackground.SetBackgroundColor((Color)fridgeNameText.BackgroundColour);
            fridgeNameText.SetPadding(8.dp(), 2.dp(), 8.dp(), 2.dp());
            nameTextBackground.AddView(fridgeNameText.AsNative(), LayoutUtils.WrapContent, LayoutUtils.WrapContent, config =>
            {
                config.LeftMargin = Constants.Padding;
                config.Gravity = GravityFlags.CenterVertical;
            });
            linearLayout.AddView(nameTextBackground, LayoutUtils.MatchParent, Constants.DefaultLineHeight, config =>
            {
                config.TopMargin = Constants.PaddingList;
            });

            linearLayout.AddView(bluetoothConnectButton.AsNative(), LayoutUtils.MatchParent, LayoutUtils.WrapContent, config =>
            {
                config.TopMargin = Constants.PaddingList;
            });

            linearLayout.AddView(bluetoothDisconnectButton.AsNative(), LayoutUtils.MatchParent, LayoutUtils.WrapContent, config =>
            {
                config.TopMargin = Constants.PaddingList;
            });

            // Line items get side padding here, but segments, mode rows and buttons are added
            // without any.
            temperatureUnitsLine.SetPadding(Constants.Padding, 0, Constants.Padding, 0);
            linearLayout.AddView(temperatureUnitsLine.AsNative(), LayoutUtils.MatchParent, Constants.DefaultLineHeight, config =>
            {
                config.TopMargin = Constants.PaddingList;
            });

            linearLayout.AddView(temperatureUnitsSegment.AsNative(), LayoutUtils.MatchParent, Constants.DefaultLineHeight, config =>
            {
                config.TopMargin = Constants.PaddingList;
            });

            absVoltageLine.SetPadding(Constants.Padding, 0, Constants.Padding, 0);
            linearLayout.AddView(absVoltageLine.AsNative(), LayoutUtils.MatchParent, Constants.DefaultLineHeight, config =>
            {
                config.TopMargin = Constants.PaddingList;
            });

            linearLayout.AddView(absVoltageSegment.AsNative(), LayoutUtils.MatchParent, Constants.DefaultLineHeight, config =>
            {
                config.TopMargin = Constants.PaddingList;
            });

            linearLayout.AddView(displayBrightnessSegment.AsNative(), LayoutUtils.MatchParent, Constants.DefaultLineHeight, config =>
            {
                config.TopMargin = Constants.PaddingList;
            });

            linearLayout.AddView(lidLockSegment.AsNative(), LayoutUtils.MatchParent, Constants.DefaultLineHeight, config =>
            {
                config.TopMargin = Constants.PaddingList;
            });

            linearLayout.AddView(mode1SettingsOption.AsNative(), LayoutUtils.MatchParent, Constants.DefaultLineHeight, config =>
            {
                config.TopMargin = Constants.PaddingList;
            });

            linearLayout.AddView(mode2SettingsOption.AsNative(), LayoutUtils.MatchParent, Constants.DefaultLineHeight, config =>
            {
                config.TopMargin = Constants.PaddingList;
            });

            linearLayout.AddView(mode3SettingsOption.AsNative(), LayoutUtils.MatchParent, Constants.DefaultLineHeight, config =>
            {
                config.TopMargin = Constants.PaddingList;
            });

            linearLayout.AddView(deleteFridgeButton.AsNative(), LayoutUtils.MatchParent, Constants.DefaultLineHeight, config =>
            {
                config.TopMargin = Constants.PaddingList;
            });
        }

        /// <summary>
        /// Undoes the receiver registration from OnViewLoadedNative, so broadcasts no longer reach
        /// updateUI after the view is gone.
        /// </summary>
        public override void OnViewUnloadedNative()
        {
            base.OnViewUnloadedNative();
            //unregister from listening for datachanged 
            dataChangedReceiver.DataUpdatedEvent -= updateUI;
            Android.Support.V4.Content.LocalBroadcastManager.GetInstance(Activity).UnregisterReceiver(dataChangedReceiver);
        }

        /// <summary>
        /// Direction 2 shows the editable segments and hides the read-only rows. Any value below 2
        /// does the reverse. A value above 2 shows both, since neither condition hides anything.
        /// </summary>
        private void updateLayoutForDirection(int commsDirection)
        {
            absVoltageSegment.Visibility = commsDirection < 2 ? ViewStates.Gone : ViewStates.Visible;
            absVoltageLine.Visibility = commsDirection == 2 ? ViewStates.Gone : ViewStates.Visible;
            temperatureUnitsSegment.Visibility = commsDirection < 2 ? ViewStates.Gone : ViewStates.Visible;
            temperatureUnitsLine.Visibility = commsDirection == 2 ? ViewStates.Gone : ViewStates.Visible;
        }

        #endregion

        #region Utility

        /// <summary>
        /// Closes the soft keyboard and gives focus to the root view, so the name field stops
        /// editing before an alert or a command.
        /// </summary>
        private void HideKeyboard() {
            DismissKeyboard();
            View.RequestFocus();
        }

        /// <summary>
        /// The OK button opens the system location settings screen, started from the application
        /// context. The alert can't be dismissed any other way.
        /// </summary>
        void PromptToEnableLocationServices()
        {
            new Alert
            {
                Mode = AlertMode.Notification,
                Title = Strings.LocationNotEnabledTitle,
                Message = Strings.LocationNotEnabledMessage,
                PrimaryButton = new Alert.Button { Label = Strings.AlertButtonLabelOK, Handler = () => {
                    Intent intent = new Intent(Android.Provider.Settings.ActionLocationSourceSettings);
                    Android.App.Application.Context.StartActivity(intent);
                }},
                Cancellable = false
            }.Open(this);
        }

        #endregion
    }
}
