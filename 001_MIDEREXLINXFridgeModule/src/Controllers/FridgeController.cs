/*
 * Runs the main screen for one selected fridge out of several kept in Settings. It builds the
 * widgets, lays them out natively and keeps them in step with the data held by each fridge's
 * FridgeBleManager. It also sends mode, temperature and lid-lock commands back through that
 * manager. The fridgeNumber field is the shared state every handler reads; switching fridges and
 * adding one change it and store it with Settings.SetCurrentFridgeNumber. Views are created and
 * wired in OnViewLoadedShared, placed and subscribed to local broadcasts in OnViewLoadedNative,
 * and unwired in the matching unload methods, while connection results, broadcasts and navigation
 * all end in updateUI.
 */
using Android.Content;
using Android.Support.V4.Content;
using MIDEREX.LINX.FridgeModule.Controllers;
using MIDEREX.LINX.FridgeModule.FridgeComms;
using MIDEREX.LINX.FridgeModule.FridgeComms.Packets;
using MIDEREX.LINX.FridgeModule.Models;
using MIDEREX.LINX.FridgeModule.Views;
using System;
using System.Threading.Tasks;
using WelbeBex.Xplat;
using WelbeBex.Xplat.UI;
using WelbeBex.Xplat.UI.Droid;
using static MIDEREX.LINX.FridgeModule.Views.LidLockButton;

namespace MIDEREX.LINX.FridgeModule.Controllers
{
    /// <summary>
    /// Screen controller whose handlers all act on the fridge at index fridgeNumber; several
    /// FridgeBleManager instances can be connected at once, but only the current one is drawn.
    /// </summary>
    public class FridgeController : ViewController
    {
        /// <summary>
        /// Top block with the fridge name, current temperature, set-temperature button and
        /// disconnected label; updateUI and ResetDataValues both push state into it.
        /// </summary>
        FridgeNameTempLine fridgeNameTempLine;
        /// <summary>
        /// Mode picker; ShowSetButton makes it visible only when setLine is hidden, so only one of
        /// the two is on screen at a time.
        /// </summary>
        DropDownButton selectModeButton;
        FridgeLineItem setLine;
        FridgeVoltageItem voltageLine;
        FridgeStatusLineItem statusLine;
        LidLockButton lockButton;
        /// <summary>
        /// Shows lid open or closed; its opacity and background also mark the comms direction.
        /// </summary>
        IImageView lidStatusImage;
        IImageView miderexLogoImage;
        IImageButton nextButton;
        IImageButton prevButton;
        IImageButton addFridgeButton;
        IImageButton alertButton;
        IImageButton settingsButton;

        // Current Fridge number
        int fridgeNumber;

        /// <summary>
        /// Receives NotificationDataDidChange broadcasts and calls updateUI; registered in
        /// OnViewLoadedNative and unregistered in OnViewUnloadedNative.
        /// </summary>
        DataChangedReceiver dataChangedReceiver;
        /// <summary>
        /// Same receiver type, but filtered on NotificationErrorCodeDidChange and wired to
        /// errorCodeDisplay, so a new error code pops the alert without a tap.
        /// </summary>
        DataChangedReceiver errorCodeReceiver;

        public FridgeController(Android.App.Activity activity) : base(activity)
        {

        }

        public override void OnViewLoadedShared()
        {
            base.OnViewLoadedShared();

            // Clamps a stored index that is past the end of the full fridge list (active or not)
            // back to the first fridge, e.g. 2 fridges (indices 0 and 1) with a stored 3 gives 0.
            fridgeNumber = Settings.GetCurrentFridgeNumber();
            if (fridgeNumber > Settings.GetNumberOfFridges(false) - 1)
            {
                fridgeNumber = 0;
            }

            View.BackgroundColour = BrandColour.DarkBackground;

            // Each CreateView call builds the widget and runs the lambda to set it up and hook its
            // events; every handler hooked here is unhooked in OnViewUnloadedShared.
            fridgeNameTempLine = CreateView<FridgeNameTempLine>(view =>
            {
                view.SetTempButton.Actioned += SetTempTapped;
            });

            selectModeButton = CreateView<DropDownButton>(view =>
            {
                view.Button.BorderWidth = 0;
                view.Button.Actioned += ModeButtonTapped;
            });

            setLine = CreateView<FridgeLineItem>(view =>
            {
                view.BackgroundColour = BrandColour.MediumGrey;
                view.TitleText.Text = Strings.FridgeSet;
                view.DescriptionText.Font = SystemFont.Bold(BrandFont.Large);
                // The units character is read once for the fridge current at load; updateUI sets
                // it again on each refresh, so a later unit or fridge change is still shown.
                view.DescriptionUnitsText.Text = Settings.DegreesTempUnitsCharacter(fridgeNumber);
            });

            voltageLine = CreateView<FridgeVoltageItem>(view =>
            {
                view.BackgroundColour = BrandColour.MediumGrey;
                view.TitleText.Text = Strings.FridgeVoltage;
                view.DescriptionText.TextColour = BrandColour.ThemeColour;
                view.DescriptionText.Font = SystemFont.Bold(BrandFont.Large);
                view.DescriptionUnitsText.Text = " " + Strings.VoltageShort;
                view.SetImage("fridge_voltage_battery");
            });

            statusLine = CreateView<FridgeStatusLineItem>(view =>
            {
                view.BackgroundColour = BrandColour.MediumGrey;
                view.TitleText.Text = Strings.FridgeStatus;
                view.TitleText.TextColour = BrandColour.LightText;
                // Status line shows text only, so its icon stays hidden.
                view.ItemImage.IsHidden = true;

            });

            lockButton = CreateView<LidLockButton>(view =>
            {
                view.ScaleMode = ImageScaleMode.CenterFit;
                view.Actioned += LidLockTapped;
            });

            lidStatusImage = CreateView<IImageView>(view =>
            {
                // Starts in the closed-lid look; updateUI replaces image, background and alpha
                // once data arrives.
                view.Image = Image.FromBundle("fridge_settings_closed").TintedImage(Colour.White);
                view.ScaleMode = ImageScaleMode.CenterFit;
            });

            miderexLogoImage = CreateView<IImageView>(view =>
            {
                view.Image = Image.FromBundle("miderex_fridge_logo");
                view.ScaleMode = ImageScaleMode.CenterFit;
            });

            alertButton = CreateView<IImageButton>(view =>
            {
                view.Image = Image.FromBundle("alert_button").TintedImage(BrandColour.LightGrey);
                view.Actioned += AlertTapped;
            });

            // Counts active fridges only; the arrows are tinted white when there is more than one
            // to move between and light grey otherwise, as updateNavButtons does later.
            var numFridges = Settings.GetNumberOfFridges(true);

            nextButton = CreateView<IImageButton>(view =>
            {
                view.Image = Image.FromBundle("next_button").TintedImage(numFridges> 1? Colour.White: BrandColour.LightGrey);
                view.Actioned += NextTapped;
            });

            prevButton = CreateView<IImageButton>(view =>
            {
                view.Image = Image.FromBundle("prev_button").TintedImage(numFridges > 1 ? Colour.White : BrandColour.LightGrey);
                view.Actioned += PrevTapped;
            });

            addFridgeButton = CreateView<IImageButton>(view =>
            {
                view.Image = Image.FromBundle("add_fridge_button").TintedImage(Colour.White);
                view.Actioned += AddFridgeTapped;
            });

            settingsButton = CreateView<IImageButton>(view =>
            {
                view.Image = Image.FromBundle("settings_button").TintedImage(Colour.White);
                view.Actioned += SettingsTapped;
            });

            // Fills placeholder values first; updateUI is not forced here, so if
            // FridgeBleManager.ShouldUpdateUI returns false the placeholders stay until the next
            // refresh.
            ResetDataValues();
            updateUI();


        }
        /// <summary>
        /// Detaches every handler hooked in OnViewLoadedShared so the widgets no longer call into
        /// this controller once the view is gone.
        /// </summary>
        public override void OnViewUnloadedShared()
        {
            fridgeNameTempLine.SetTempButton.Actioned -= SetTempTapped;
            selectModeButton.Button.Actioned -= ModeButtonTapped;
            lockButton.Actioned -= LidLockTapped;
            alertButton.Actioned -= AlertTapped;
            nextButton.Actioned -= NextTapped;
            prevButton.Actioned -= PrevTapped;
            addFridgeButton.Actioned -= AddFridgeTapped;
            settingsButton.Actioned -= SettingsTapped;

            base.OnViewUnloadedShared();
        }
        public override void OnAfterViewLoadedNative()
        {
            base.OnAfterViewLoadedNative();
        }
        /// <summary>
        /// First-run path: with at most one active fridge and no stored GUID for the current one,
        /// settings are opened unanimated after a delay and the connection attempt is skipped;
        /// otherwise every fridge is connected after a shorter delay.
        /// </summary>
        public override void OnAfterViewLoadedShared()
        {
            base.OnAfterViewLoadedShared();

            if (Settings.GetNumberOfFridges(true) <= 1)
            {
                if (Settings.GetFridgeGuid(Settings.GetCurrentFridgeNumber()) == null)
                {
                    Async.DoAfter(1, () =>
                    {
                        SettingsTapped(false);
                    });
                    return;
                }
            }
            Async.DoAfter(0.5f, () => connectAllFridges());
            
        }

        /// <summary>
        /// Connects the current fridge first so its screen fills soonest, then each other active
        /// fridge one at a time, awaiting each before the next. ConnectAsync catches its own
        /// errors, so one failure does not stop the loop.
        /// </summary>
        private async Task connectAllFridges()
        {
           
            await ConnectAsync(fridgeNumber);

            // The loop runs over all stored fridges and skips inactive ones and the one already
            // handled above.
            for (int i = 0; i < Settings.GetNumberOfFridges(false); i++)
            {
                if (i != fridgeNumber)
                {
                    if (Settings.IsActive(i))
                    {
                        await ConnectAsync(i);
                    }
                }
            }
        }
        /// <summary>
        /// Puts placeholder text into the data fields so values from the previously shown fridge
        /// are not left on screen; callers run it before switching to or adding a fridge.
        /// </summary>
        void ResetDataValues()
        {
            fridgeNameTempLine.ResetDataValues();

            setLine.DescriptionText.Text = "0";
            voltageLine.DescriptionText.Text = "0.0";
            statusLine.DescriptionText.Text = Strings.FridgeStateIdle;
        }
        /// <summary>
        /// Offers standby plus three preset modes. With Standby at buttonItems[0], the result index
        /// maps as 0 = cancel (primary button), 1 = Standby, and 2 to 4 = modes 1 to 3; e.g. result
        /// 3 sends mode 2's Celsius value.
        /// </summary>
        async void ModeButtonTapped(object sender, EventArgs e)
        {
            var numModes = 3;
            var buttonItems = new Alert.Button[numModes + 1];
            buttonItems[0] = Strings.ModeStandby;
            for (int i = 0; i < numModes; i++)
            {
                // Label is the mode name, its value rounded to a whole degree and the unit
                // character, e.g. a value of 3.6 in Celsius is shown with 4.
                buttonItems[i + 1] = Settings.GetModeName(fridgeNumber, i + 1)
                                      + " "
                                      + ((int)Math.Round(Settings.GetModeValue(fridgeNumber, i + 1))).ToString()
                                      + Settings.DegreesTempUnitsCharacter(fridgeNumber);
            }

            var alert = new Alert
            {
                Mode = (AlertMode)(-1),
                Title = Strings.PromptSetMode,
                Message = "",
                PrimaryButton = Strings.AlertButtonLabelCancel,
                SecondaryButtons = buttonItems,
                Cancellable = true
            };

            var result = await alert.OpenAsync(Activity);

            switch (result)
            {
                case 0:
                    //Cancel - do nothing
                    break;
                case 1:
                    {
                        //Standby
                        var current = FridgeBleManager.Instance(fridgeNumber).GetCurrentData();
                        // Standby acts as a toggle: choosing it on a fridge already in standby
                        // turns standby off.
                        var isInStandby = current.IsInStandbyMode();
                        await FridgeBleManager.Instance(fridgeNumber).SetStandby(!isInStandby);
                    }
                    break;
                default:
                    if (result > 1)
                    {
                        //Set a temp    
                        await setTargetTempOnFridge(Settings.GetModeValueInCelsius(fridgeNumber, result - 1));
                    }
                    break;
            }
        }

        /// <summary>
        /// Needs a connected manager with at least one data packet; without one the tap only logs
        /// an error.
        /// </summary>
        async void SetTempTapped(object sender, EventArgs e)
        {
            if (!FridgeBleManager.Instance(fridgeNumber).IsConnected || FridgeBleManager.Instance(fridgeNumber).GetCurrentData() == null)
            {
                Log.Error("Unable to set temp when no fridge connected or no data received");
                return;
            }

            // The prompt starts from the fridge's current target, and the command is sent only
            // when the chosen value differs from it.
            var currentTargetTemp = FridgeBleManager.Instance(fridgeNumber).GetCurrentData().GetTargetTemp();

            var selectTempAlert = new SelectTempAlert(Activity, this, currentTargetTemp,fridgeNumber);

            var value = await selectTempAlert.SelectTempPrompt();

            if (currentTargetTemp != value)
            {
                // The prompt works in the fridge's display unit, but setTargetTempOnFridge takes
                // Celsius, so Fahrenheit choices go through FridgePacket.FtoC first.
                if (!Settings.IsCelsius(fridgeNumber))
                {
                    await setTargetTempOnFridge(FridgePacket.FtoC(value));
                }
                else
                {
                    await setTargetTempOnFridge(value);
                }
                
            }
            Log.Verbose("Temp selected: " + value);
        }
        /// <summary>
        /// Toggles the lid lock to the opposite of the engaged state in the last packet; a tap does
        /// nothing while disconnected or before any data has arrived.
        /// </summary>
        async void LidLockTapped(object sender, EventArgs e)
        {
            var fridgeManager = FridgeBleManager.Instance(fridgeNumber);
            var currentData = fridgeManager.GetCurrentData();

            if (fridgeManager.IsConnected && currentData != null)
            {
                await fridgeManager.SetLidLockEngagedFridgeAsync(!currentData.IsLockEngaged());
            }
        }
        void AlertTapped(object sender, EventArgs e)
        {
            errorCodeDisplay();
        }

        /// <summary>
        /// SetFridgeActive is started but not awaited, so the arrows are re-tinted as soon as its
        /// synchronous part (reset and first redraw) returns, before the connection attempt ends.
        /// </summary>
        void NextTapped(object sender, EventArgs e)
        {
            // Next active index after the current one; if it is the current fridge,
            // SetFridgeActive returns at once.
            var newFridgeNum = Settings.GetNextActiveFridge(fridgeNumber);

            SetFridgeActive(newFridgeNum);

            int activeFridges = Settings.GetNumberOfFridges(activeOnly: true);
            var enableArrows = activeFridges > 1;
            updateNavButtons(enableArrows);
        }
        void PrevTapped(object sender, EventArgs e)
        {
            var newFridgeNum = Settings.GetPrevActiveFridge(fridgeNumber);

            SetFridgeActive(newFridgeNum);

            int activeFridges = Settings.GetNumberOfFridges(activeOnly: true);
            var enableArrows = activeFridges > 1;
            updateNavButtons(enableArrows);
        }
        /// <summary>
        /// Only the tint changes between white and light grey; the Actioned handlers stay attached
        /// either way.
        /// </summary>
        void updateNavButtons(bool enable)
        {
            nextButton.Image = Image.FromBundle("next_button").TintedImage(enable ? Colour.White : BrandColour.LightGrey);
            prevButton.Image = Image.FromBundle("prev_button").TintedImage(enable ? Colour.White : BrandColour.LightGrey);
        }

        /// <summary>
        /// Switches the screen to another fridge: stores the index, clears old values, redraws,
        /// tries to connect and redraws again. Connection errors are logged and not rethrown.
        /// </summary>
        async Task SetFridgeActive(int fridgeToActivate)
        {
            if (fridgeNumber == fridgeToActivate)
            {
                //Dont switch if no actual change.
                return; 
            }

            Log.Info($"Switching fride from {fridgeNumber} to {fridgeToActivate}");

            fridgeNumber = fridgeToActivate;
            Settings.SetCurrentFridgeNumber(fridgeNumber);

            ResetDataValues();

            // A disconnected fridge is redrawn at once in its disconnected state, so nothing from
            // the old fridge shows while the connection is being attempted.
            if (!FridgeBleManager.Instance(fridgeNumber).IsConnected)
            {
                updateUI(true);
            }

            try
            {
                await FridgeBleManager.Instance(fridgeNumber).ConnectToFridgeAsync();
            }
            catch (BluetoothNotEnabledException)
            {
                Log.Error("BluetoothNotEnabledException when trying to connect");

            }
            catch (Exception e)
            {
                Log.Error($"Exception: {e.Message}");
            }
            // Forced redraw after the attempt, so the result shows even when
            // FridgeBleManager.ShouldUpdateUI says no.
            updateUI(true);
        }
       
        /// <summary>
        /// Adds a fridge at the next zero-based index and opens its settings, e.g. with fridges 0
        /// and 1 stored the new one gets index 2.
        /// </summary>
        void AddFridgeTapped(object sender, EventArgs e)
        {
            var numFridges = Settings.GetNumberOfFridges(activeOnly: false);
            FridgeBleManager.Instance(numFridges + 1);
            fridgeNumber = numFridges;
            Settings.SetCurrentFridgeNumber(fridgeNumber);

            // Writes back whatever name Settings returns for the new index, so a name is stored
            // under that index before settings open.
            Settings.SetFridgeName(fridgeNumber, Settings.GetFridgeName(fridgeNumber));
            updateUI();
            updateNavButtons(true);
            ResetDataValues();

            SettingsTapped(sender, e);
        }

        /// <summary>
        /// The bool overload lets the first-run path in OnAfterViewLoadedShared push settings
        /// without animation; the event overload below always animates.
        /// </summary>
        void SettingsTapped(bool animated = true)
        {
            var fridgeSettingsController = new FridgeSettingsController(Activity, fridgeNumber);
            NavigationController.PushController(fridgeSettingsController, animated);
        }
        void SettingsTapped(object sender, EventArgs e)
        {
            SettingsTapped();
        }

        /// <summary>
        /// Scans every active fridge, connected or not, since the last packet held for each can
        /// still carry a status error; the alert icon goes red if any one has an error.
        /// </summary>
        void updateStatusErrorIcon()
        {


            var error = false;
            for (int i = 0; i < Settings.GetNumberOfFridges(activeOnly: false); i++)
            {
                if (Settings.IsActive(i)) //doesnt matter if connected, if there is a code there is a code
                {
                    var packet = FridgeBleManager.Instance(i).GetCurrentData();
                    if (packet != null && packet.HasStatusError())
                    {
                        error = true;
                        break;
                    }
                }
            }

            alertButton.Image = Image.FromBundle("alert_button").TintedImage(error ? BrandColour.Red : BrandColour.LightGrey);
        }

        /// <summary>
        /// Shows an alert for the first active fridge whose last packet has a status error, with
        /// its name as title and the error title, a blank line and the error text as message. If no
        /// fridge has an error it returns without an alert. It runs both on an alert tap and on the
        /// error-code broadcast.
        /// </summary>
        void errorCodeDisplay()
        {
            // Refreshes the screen first, which also re-tints the alert icon from current data.
            updateUI();
           
            var fridgeName = "";
            var errorName = "";
            for (int i = 0; i < Settings.GetNumberOfFridges(activeOnly: false); i++)
            {
                if (Settings.IsActive(i)) //doesnt matter if connected, if there is a code there is a code
                {
                    var packet = FridgeBleManager.Instance(i).GetCurrentData();
                    if (packet != null && packet.HasStatusError())
                    {
                        Log.Error($"Fridge Error: {packet}.");

                        if (fridgeName.Length == 0)
                        {
                            fridgeName = Settings.GetFridgeName(i)??"";
                            errorName = packet.GetSystemErrorTitleString() + "\n\n"+packet.GetSystemError();
                            
                            break;
                        }
                    }
                }
            }
            if (errorName.Length==0)
            {
                return;
            }
            var alert = new Alert
            {
                Mode = (AlertMode)(-1),
                Title = fridgeName,
                Message = errorName,
                PrimaryButton = new Alert.Button() { Label=Strings.AlertButtonLabelOK, Handler= () => { return; } },
                Cancellable = true
            };
            alert.Open(this);
        }

        /// <summary>
        /// Unforced refresh: may be skipped when FridgeBleManager.ShouldUpdateUI returns false. The
        /// data-changed broadcast and ConnectAsync use this form.
        /// </summary>
        void updateUI()
        {
            updateUI(false);
        }

        /// <summary>
        /// Redraws every widget for fridgeNumber. Live values are shown only when connected and
        /// holding a valid packet; otherwise the controls are greyed, hidden or cleared.
        /// </summary>
        void updateUI(bool forceUpdate)
        {
            // Runs before the throttle check, so an inactive current fridge always moves on to the
            // next active one.
            if (!Settings.IsActive(fridgeNumber))
            {
                //only really used for deleting current fridge, call next
                NextTapped(null, null);
            }

            if (!forceUpdate && FridgeBleManager.ShouldUpdateUI() == false)
            {
                return;
            }

            fridgeNameTempLine.SetFridgeNumber(fridgeNumber);

            // Update Name Label
            var fridgeName = Settings.GetFridgeName(fridgeNumber);
            fridgeNameTempLine.FridgeNameLabel.Text = fridgeName;

            var isConnected = FridgeBleManager.Instance(fridgeNumber).IsConnected;
            var fridgeData = FridgeBleManager.Instance(fridgeNumber).GetCurrentData();
            var direction = Settings.GetCommsDirection(fridgeNumber);
            // Both a connection and a packet that passes IsValid are needed; a connected fridge
            // with no packet yet is drawn as disconnected.
            var connectedAndDataPresent = isConnected && (fridgeData != null && fridgeData.IsValid());
            if (connectedAndDataPresent)
            {
                //only while connected!
                fridgeNameTempLine.UpdateFromData(fridgeData);

                // Update Target Temp
                var setTemp = fridgeData?.GetTargetTemp().ToString() ?? "0";
                setLine.DescriptionText.Text = setTemp;
                setLine.DescriptionText.TextColour = BrandColour.ThemeColour;
                setLine.DescriptionUnitsText.Text = Settings.DegreesTempUnitsCharacter(fridgeNumber);
                setLine.DescriptionUnitsText.TextColour = BrandColour.ThemeColour;

                // When the manager asks to ignore AC updates the voltage line is left as it was,
                // not cleared.
                if (!FridgeBleManager.Instance(fridgeNumber).IgnoreACUpdate())
                {
                    voltageLine.UpdateFromData(fridgeData);
                }

                UpdateModeButtonText(true);

                statusLine.UpdateFromData(fridgeData);

                // Update Fridge Handle Image
                if (fridgeData.isLidOpen())
                {
                    lidStatusImage.BackgroundColour = BrandColour.Red;
                    lidStatusImage.Image = Image.FromBundle("fridge_settings_opened").TintedImage(Colour.White);
                }
                else
                {
                    // Closed lid: direction 2 gets a medium grey background, any other direction
                    // dark grey.
                    lidStatusImage.BackgroundColour = direction == 2 ? BrandColour.MediumGrey : BrandColour.DarkGrey;
                    lidStatusImage.Image = Image.FromBundle("fridge_settings_closed").TintedImage(Colour.White);
                }
                // Full opacity for any comms direction above 1, otherwise nearly transparent at
                // 0.1.
                lidStatusImage.AsNative().Alpha = direction > 1 ?  1.0f: 0.1f;

                // Update Fridge Lock Image
                var twoWay = Settings.GetFridgeType(fridgeNumber) == FridgeType.ElementsTwoWay;
                // canLock is true only for a two-way fridge whose lock is engaged and lid closed.
                var canLock = twoWay ? fridgeData.IsLockEngaged() && !fridgeData.isLidOpen() : false;
                // The button is unavailable for a non two-way fridge, an open lid or a lock that
                // is not enabled; otherwise its state follows canLock as written.
                if (!twoWay || fridgeData.isLidOpen() || !fridgeData.IsLockEnabled())
                {
                    lockButton.ButtonState = DisplayState.Unavailable;
                }
                else
                {
                    lockButton.ButtonState = canLock ? DisplayState.Unlocked : DisplayState.Locked;
                }

                fridgeNameTempLine.SetConnected(true);
            }
            else
            {
                UpdateModeButtonText(false);
                fridgeNameTempLine.SetConnected(false);
                setLine.DescriptionText.TextColour = BrandColour.DisabledText;
                setLine.DescriptionUnitsText.TextColour = BrandColour.DisabledText;
                voltageLine.UpdateFromData(null);
                statusLine.UpdateFromData(null);
                lidStatusImage.BackgroundColour = Colour.Transparent;
                lidStatusImage.Image = Image.FromBundle("fridge_settings_closed").TintedImage(Colour.White);
                lidStatusImage.AsNative().Alpha = 0.1f;

                // Update Fridge Lock Image
                lockButton.ButtonState = DisplayState.Unavailable;
            }

            // Runs in both branches because the icon sums errors over all active fridges, not just
            // the one shown.
            updateStatusErrorIcon();

            fridgeNameTempLine.CurrentTempUnitsLabel.Text = Settings.DegreesTempUnitsCharacter(fridgeNumber);
            // The set-temperature button is shown only when connected and the comms direction is
            // 2; ShowSetButton then swaps the mode picker in and the set line out.
            var showSetButton = isConnected && direction == 2;
            fridgeNameTempLine.LayoutForTwoWayComms(showSetButton, isConnected);
            ShowSetButton(showSetButton);

            ShowDisconnectedView(!isConnected);
        }

        /// <summary>
        /// Shows the mode picker's text: Standby when the fridge is in standby, the name of a
        /// preset whose rounded value equals the target temperature, or the custom label when none
        /// matches.
        /// </summary>
        private void UpdateModeButtonText(bool connected)
        {
            // Disconnected: the picker is deselected, disabled and hidden.
            if (!connected)
            {
                selectModeButton.IsSelected = false;
                selectModeButton.IsEnabled = false;
                selectModeButton.IsHidden = true;
                return;
            }

            selectModeButton.IsHidden = false;
            selectModeButton.IsEnabled = true;
            selectModeButton.Button.Text = Strings.FridgeTempCustom;
            selectModeButton.Button.IsEnabled = true;
            var data = FridgeBleManager.Instance(fridgeNumber).GetCurrentData();
            if (data == null)
            {
                return;
            }
            if (data.IsInStandbyMode())
            {
                selectModeButton.IsSelected = false;
                selectModeButton.Button.Text = Strings.ModeStandby;
                return;
            }

            selectModeButton.IsSelected = true;

            for (var i = 0; i < 3; i++)
            {
                // Compares against the rounded preset, e.g. a preset of 3.6 matches a target of 4;
                // the first match in order 1 to 3 wins.
                if (data?.GetTargetTemp() == (int)Math.Round(Settings.GetModeValue(fridgeNumber, i + 1)))
                {
                    selectModeButton.Button.Text = Settings.GetModeName(fridgeNumber, i + 1);
                    return;
                }
            }
        }

        /// <summary>
        /// The value must already be in Celsius; callers convert from Fahrenheit before calling.
        /// </summary>
        async Task setTargetTempOnFridge(double tempInC)
        {
            await FridgeBleManager.Instance(fridgeNumber).SetTempOnFridgeAsync(tempInC);
        }
   

        /// <summary>
        /// Tries to connect one fridge and returns true only when the manager reports a connection.
        /// A negative index (the default -1) means the current fridge.
        /// </summary>
        async Task<bool> ConnectAsync(int fridgeNum = -1)
        {
            
            if (fridgeNum < 0)
            {
                fridgeNum = fridgeNumber;
            }

            // A fridge without a stored connect code is skipped with false, and no redraw is made.
            if (!Settings.HasConnectCode(fridgeNum))
            {
                Log.Info("(FridgeController) Do not connect to fridge without connect code");
                return false;
            }
            Log.Debug("(FridgeController) ConnectAsync FridgeNumber: " + fridgeNum);
            try
            {
                var connected = await FridgeBleManager.Instance(fridgeNum).ConnectToFridgeAsync();

                // On success the screen is refreshed and true returned; a false result from the
                // manager falls through to the shared failure path below.
                if (connected)
                {
                    updateUI();
                    return true;
                }
                Log.Info("(FridgeController) Could not connect - Connected returned false");
            }
            catch (Plugin.BLE.Abstractions.Exceptions.DeviceConnectionException e)
            {
                Log.Info("(FridgeController) Could not connect - Device Connection Exception " + e.Message);
            }
            catch (Plugin.BLE.Abstractions.Exceptions.DeviceDiscoverException e)
            {
                Log.Info("(FridgeController) Adapter in wrong state: " + e.Message);
            }
            catch (BluetoothNotEnabledException)
            {
                Log.Warning("(FridgeController) Bluetooth Off exception");
            }
            catch (Exception e)
            {
                Log.Warning("(FridgeController) Exception: " + e.Source + " " + e.Message);
            }

            // Update the UI for the 'disconnected' state
            updateUI();

            return false;
        }



        /// <summary>
        /// Builds the native layout: a vertical stack of data rows at the top and a button row with
        /// the logo above it anchored at the bottom, and registers the two broadcast receivers.
        /// </summary>
        public override void OnViewLoadedNative()
        {
            base.OnViewLoadedNative();

            var displayMetrics = Activity.Resources.DisplayMetrics;
            // Width in density-independent pixels, e.g. 1080 px at density 3.0 gives 360 dp, which
            // is not below 360 but is below 380, so lines get 55 dp.
            var dpWidth = (displayMetrics.WidthPixels / displayMetrics.Density);
            //if we are on a small(ish) device, make the lines shorter.
            if (dpWidth < 360)
            {
                // DefaultLineHeight is a static member on Constants, so it must be set before the
                // rows below read it, and other screens see the new value too.
                Constants.DefaultLineHeight = 50.dp();
            }
            else if (dpWidth < 380)
            {
                Constants.DefaultLineHeight = 55.dp();
            }
            dataChangedReceiver = new DataChangedReceiver();

            dataChangedReceiver.DataUpdatedEvent += updateUI;
            // The receiver is registered with LocalBroadcastManager, so it only hears broadcasts
            // sent in this process.
            LocalBroadcastManager.GetInstance(Activity).RegisterReceiver(dataChangedReceiver, new IntentFilter(FridgeBleManager.NotificationDataDidChange));

            errorCodeReceiver = new DataChangedReceiver();

            errorCodeReceiver.DataUpdatedEvent += errorCodeDisplay;
            LocalBroadcastManager.GetInstance(Activity).RegisterReceiver(errorCodeReceiver, new IntentFilter(FridgeBleManager.NotificationErrorCodeDidChange));

            (Activity as BaseActivity).BackPressed += HandleBackPressed;

            var container = new Android.Widget.LinearLayout(Activity)
            {
                Orientation = Android.Widget.Orientation.Vertical,
            };
            View.AddView(container, LayoutUtils.MatchParent, LayoutUtils.WrapContent);
            {
                container.AddView(fridgeNameTempLine, LayoutUtils.MatchParent, LayoutUtils.WrapContent);

                var switchView = new Android.Widget.FrameLayout(Activity);
                container.AddView(switchView, LayoutUtils.MatchParent, LayoutUtils.WrapContent, layout =>
                {
                    layout.TopMargin = Constants.PaddingList;
                });
                switchView.AddView(selectModeButton, LayoutUtils.MatchParent, LayoutUtils.WrapContent);


                setLine.AsNative().SetPadding(Constants.Padding, 0, Constants.Padding, 0);
                container.AddView(setLine, LayoutUtils.MatchParent, Constants.DefaultLineHeight);

                voltageLine.AsNative().SetPadding(Constants.Padding, 0, Constants.Padding, 0);
                container.AddView(voltageLine, LayoutUtils.MatchParent, Constants.DefaultLineHeight, layout =>
                {
                    layout.TopMargin = Constants.PaddingList;
                });


                statusLine.AsNative().SetPadding(Constants.Padding, 0, Constants.Padding, 0);
                container.AddView(statusLine, LayoutUtils.MatchParent, Constants.DefaultLineHeight, layout =>
                {
                    layout.TopMargin = Constants.PaddingList;
                });

                var imageContainer = new Android.Widget.LinearLayout(Activity)
                {
                    Orientation = Android.Widget.Orientation.Horizontal
                };
                lockButton.AsNative<Android.Widget.ImageView>().SetScaleType(Android.Widget.ImageView.ScaleType.FitCenter);
                // Lock button and lid image share the row with weight 1 each and twice the line
                // height.
                imageContainer.AddView(lockButton.AsNative(), LayoutUtils.MatchParent, Constants.DefaultLineHeight * 2, config =>
                {
                    config.Weight = 1;
                });

                lidStatusImage.AsNative<Android.Widget.ImageView>().SetScaleType(Android.Widget.ImageView.ScaleType.FitCenter);
                imageContainer.AddView(lidStatusImage.AsNative(), LayoutUtils.MatchParent, Constants.DefaultLineHeight * 2, config =>
                {
                    config.Weight = 1;
                });

                container.AddView(imageContainer, LayoutUtils.MatchParent, LayoutUtils.WrapContent, config => config.TopMargin = Constants.PaddingList);
            }

            //anchor these right at the bottom regardless of screensize
            var topContainer = new Android.Widget.RelativeLayout(Activity);

            // Bottom-centred container, so the button row and logo stay at the foot of the screen
            // whatever the content above.
            View.AddView(topContainer, Android.Widget.FrameLayout.LayoutParams.WrapContent, Android.Widget.FrameLayout.LayoutParams.WrapContent,
            config =>
            {
                config.Gravity = Android.Views.GravityFlags.Bottom | Android.Views.GravityFlags.Center;
                config.LeftMargin = Constants.Padding;
                config.RightMargin = Constants.Padding;
            });

            var buttonContainer = new Android.Widget.LinearLayout(Activity)
            {
                Orientation = Android.Widget.Orientation.Horizontal,
                Id = Android.Views.View.GenerateViewId()

            };
            buttonContainer.SetPadding(0, 0, 0, Constants.Padding);
            var lp = new Android.Widget.RelativeLayout.LayoutParams(Android.Widget.RelativeLayout.LayoutParams.MatchParent, Android.Widget.RelativeLayout.LayoutParams.WrapContent);
            lp.AddRule(Android.Widget.LayoutRules.AlignParentBottom);

            topContainer.AddView(buttonContainer, lp);

            buttonContainer.AddView(prevButton.AsNative(), LayoutUtils.MatchParent, Android.Widget.RelativeLayout.LayoutParams.WrapContent, (config) =>
            {
                config.Weight = 1;
            });


            buttonContainer.AddView(nextButton.AsNative(), LayoutUtils.MatchParent, Android.Widget.RelativeLayout.LayoutParams.WrapContent, (config) =>
            {
                config.Weight = 1;
            });

            buttonContainer.AddView(alertButton.AsNative(), LayoutUtils.MatchParent, Android.Widget.RelativeLayout.LayoutParams.WrapContent, (config) =>
            {
                config.Weight = 1;
            });

            buttonContainer.AddView(addFridgeButton.AsNative(), LayoutUtils.MatchParent, Android.Widget.RelativeLayout.LayoutParams.WrapContent, (config) =>
            {
                config.Weight = 1;
            });

            buttonContainer.AddView(settingsButton.AsNative(), LayoutUtils.MatchParent, Android.Widget.RelativeLayout.LayoutParams.WrapContent, (config) =>
            {
                config.Weight = 1;
            });


            var logoLp = new Android.Widget.RelativeLayout.LayoutParams(Android.Widget.RelativeLayout.LayoutParams.MatchParent, Android.Widget.RelativeLayout.LayoutParams.WrapContent);
            logoLp.AddRule(Android.Widget.LayoutRules.CenterHorizontal);
            logoLp.AddRule(Android.Widget.LayoutRules.Above, buttonContainer.Id);
            logoLp.BottomMargin = 4.dp();

            topContainer.AddView(miderexLogoImage.AsNative(), logoLp);
        }

        /// <summary>
        /// Undoes each subscription made in OnViewLoadedNative: both receivers and the back-press
        /// handler.
        /// </summary>
        public override void OnViewUnloadedNative()
        {
            base.OnViewUnloadedNative();

            dataChangedReceiver.DataUpdatedEvent -= updateUI;
            LocalBroadcastManager.GetInstance(Activity).UnregisterReceiver(dataChangedReceiver);

            errorCodeReceiver.DataUpdatedEvent -= errorCodeDisplay;
            LocalBroadcastManager.GetInstance(Activity).UnregisterReceiver(errorCodeReceiver);

            (Activity as BaseActivity).BackPressed -= HandleBackPressed;
        }

        /// <summary>
        /// true shows the mode picker and hides the set line; false does the reverse.
        /// </summary>
        void ShowSetButton(bool show)
        {
            selectModeButton.Visibility = !show ? Android.Views.ViewStates.Gone : Android.Views.ViewStates.Visible;
            setLine.Visibility = show ? Android.Views.ViewStates.Gone : Android.Views.ViewStates.Visible;
        }

        void ShowDisconnectedView(bool isDisconnected)
        {
            fridgeNameTempLine.DisconnectedLabel.AsNative().Visibility = !isDisconnected ? Android.Views.ViewStates.Gone : Android.Views.ViewStates.Visible;
        }

        /// <summary>
        /// Back handling: swallowed while the app-info screen shows; otherwise pops the presented
        /// navigation stack (or this screen's own) when it holds more than one controller, or
        /// dismisses a presented controller. In any other case e.Handled is left unset so the
        /// activity's default back behaviour runs.
        /// </summary>
        void HandleBackPressed(object sender, BackPressedEventArgs e)
        {
            if (AppInfoController.IsDisplayed)
            {
                e.Handled = true;
                return;
            }
            INavigationController navigationController;
            if (PresentedController != null)
            {
                // If the presented controller is not a NavigationController this is null, and
                // neither pop nor dismiss happens.
                navigationController = PresentedController as NavigationController;
            }
            else
            {
                navigationController = NavigationController;
            }

            if (navigationController != null)
            {
                if (navigationController.Controllers.Length > 1)
                {
                    navigationController.PopController(true);
                    e.Handled = true;
                }
                else if (PresentedController != null)
                {
                    DismissController(true, null);
                    e.Handled = true;
                }
            }
        }
    }
}
