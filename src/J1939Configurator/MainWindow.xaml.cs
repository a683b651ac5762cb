/*
 * Main window of a tool that finds J1939 nodes on a CAN bus and reads, edits and writes the
 * configuration of two device kinds, handled by T01Handler and SELRIVANHandler. LoadDLL builds a
 * CANHandler from the library path in CAN_DLL. The Start button wraps it in a J1939Handler and
 * enables a 10 ms timer whose OnTickEvent cycles the handler, passes received messages to the
 * device handlers, and once a second rebuilds the node list and calls TabsEnabled(true) to bring
 * the controls in line with device state. Edits go into the local copies mc_localConfig and
 * mc_localConfigSELRIVAN, which the Write button copies into the handlers and sends. Code that
 * sets controls goes through UpdateTextBox, UpdateCheckBox, CheckRadioButton and UpdateSelection,
 * which detach this window's handlers while changing a value so the change does not come back as a
 * user edit.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using SELRIVAN;
using J1939;
using Utilities;
using T01Sensor;

namespace J1939Configurator
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// INI section and key under which the chosen driver library path is stored.
        /// </summary>
        const string mc_iniSectionCan = "CAN";
        const string mc_iniKeyDll = "Can1_DllName";
        /// <summary>
        /// Library name used when no path was saved; Start and the DLL picker treat this name
        /// specially.
        /// </summary>
        const string mc_defaultDLL = "stwpeak2.dll";

        /// <summary>
        /// Replaced by each LoadDLL. The J1939Handler only borrows it, so closing that handler
        /// leaves the library loaded.
        /// </summary>
        CANIO.CANHandler mc_canHandler = null;
        DispatcherTimer mc_timer = new DispatcherTimer();
        /// <summary>
        /// Measures the one-second interval for the slower refresh in OnTickEvent.
        /// </summary>
        Stopwatch mc_watch = new Stopwatch();

        J1939Handler mc_j1939Handler = null;

        /// <summary>
        /// Both device handlers start at source 0 and get the same source address when a device is
        /// selected.
        /// </summary>
        T01Handler mc_T01 = new T01Handler(0);
        /// <summary>
        /// Editable copy of the T01 config. It is created when the T01 tabs become enabled and
        /// dropped when they are disabled; the SELRIVAN copy below follows the same rule.
        /// </summary>
        T01Config mc_localConfig = null;

        SELRIVANHandler mc_SELRIVAN = new SELRIVANHandler(0);
        SELRIVANConfig mc_localConfigSELRIVAN = null;

        public MainWindow()
        {
            InitializeComponent();
            Output.IsReadOnly = true;
            Output.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            OwnAddress.IsReadOnly = true;
            T01_Temp_F.IsReadOnly = true;
            T01_Temp_C.IsReadOnly = true;
            T01_Checksum_Value.IsReadOnly = true;
            SELRIVAN_Status_MFI_Volts.IsReadOnly = true;
            SELRIVAN_Status_MFI_Current.IsReadOnly = true;
            SELRIVAN_Status_MFI_Dig.IsReadOnly = true;
            SELRIVAN_Status_MFI_Freq.IsReadOnly = true;
            SELRIVAN_Status_MFI_Count.IsReadOnly = true;
            SELRIVAN_Status_Bridge_Current.IsReadOnly = true;
            SELRIVAN_Status_Bridge_Duty.IsReadOnly = true;
            SELRIVAN_Status_Bridge_Status.IsReadOnly = true;
            SELRIVAN_Status_Runtime.IsReadOnly = true;
            DeviceTabs.SelectedItem = T01Tab;
            T01Tabs.SelectedItem = T01_Tab_Basic;
            SELRIVANTabs.SelectedItem = SELRIVAN_Tab_Config;
            // Snapping keeps slider values whole, which the byte casts in ValueChanged rely on.
            Basic_DLC.IsSnapToTickEnabled = true;
            Basic_DLC.ValueChanged += ValueChanged;
            Basic_StartByte.IsSnapToTickEnabled = true;
            Basic_StartByte.ValueChanged += ValueChanged;
            Basic_SPNSize.IsSnapToTickEnabled = true;
            Basic_SPNSize.ValueChanged += ValueChanged;
            SELRIVAN_Operate_DutyCurrent.ValueChanged += ValueChanged;
            SELRIVAN_Operate_Slew.ValueChanged += ValueChanged;
            mc_timer.Tick += OnTickEvent;
            // Tick period. Each tick drains every pending frame, so a slower tick only means
            // larger batches.
            mc_timer.Interval = TimeSpan.FromMilliseconds(10);

            Utilities.IniFile file = new Utilities.IniFile("");
            string iniDLL = "";
            // A saved library path from the INI file takes precedence over the default name.
            if (file.ReadString(mc_iniSectionCan, mc_iniKeyDll, ref iniDLL))
                CAN_DLL.Text = iniDLL;
            else
                CAN_DLL.Text = mc_defaultDLL;
            // Loading at start-up leaves Start enabled only if the library loaded.
            LoadDLL();
        }

        //---------- Form Events ----------

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing the window stops an operating SELRIVAN so the device is not left driving outputs
            // after the tool has gone.
            if (mc_j1939Handler != null && mc_SELRIVAN.IsOperating)
                mc_SELRIVAN.Operate(mc_j1939Handler, false);
        }

        /// <summary>
        /// One handler for the window's buttons, check boxes and radio buttons, dispatched by
        /// sender. Controls on the SELRIVAN tabs are acted on, in the last branch, only while
        /// mc_SELRIVAN.IsConfigured.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            //Start Button
            if (sender == Start)
            {
                // The timer's enabled state is the running flag: enabled means the bus is up.
                if (!mc_timer.IsEnabled) //Enable Start
                {
                    // The old handler only borrowed mc_canHandler, so closing it leaves the
                    // library open.
                    if (mc_j1939Handler != null)
                        mc_j1939Handler.Close();
                    // The own address is read as hex from characters 2 and 3 of OwnAddress: "0xF9"
                    // gives 249.
                    mc_j1939Handler = new J1939.J1939Handler(byte.Parse(OwnAddress.Text.Substring(2, 2), System.Globalization.NumberStyles.HexNumber), mc_canHandler);
                    // The default library is started through Bitrate(250). Any other library is
                    // started through Start, which calls its CAN_Init.
                    if (CAN_DLL.Text == mc_defaultDLL)
                        mc_canHandler.Bitrate(250);
                    else
                        mc_canHandler.Start();
                    // IsGood reads the CAN handler's state after the call above.
                    if (mc_j1939Handler.IsGood)
                    {
                        ConsoleLog("Init Success\n");
                        mc_timer.IsEnabled = true;
                        mc_watch.Restart();
                        Start.Content = "CAN Stop";
                        Discover.IsEnabled = true;
                        DeviceList.IsEnabled = true;
                        Reset.IsEnabled = true;
                        CAN_DLL.Focusable = false;
                        DLL_Config.IsEnabled = false;
                        // A broadcast request for address claims fills the node table, which the
                        // one-second refresh shows in DeviceList.
                        mc_j1939Handler.AddrRequest(J1939Msg.AddrBcast);
                    }
                    else
                    {
                        ConsoleLog("init failed\n");
                        // On failure the handler is dropped and the timer stays off, so pressing
                        // Start again retries.
                        mc_j1939Handler = null;
                    }
                }
                else //Turn off start
                {
                    if (mc_j1939Handler != null)
                    {
                        // A running SELRIVAN is told to stop before the handler is closed, because
                        // afterwards no message could reach it.
                        if (mc_SELRIVAN.IsOperating)
                        {
                            mc_SELRIVAN.Operate(mc_j1939Handler, false);
                            SELRIVAN_UpdateOperation(false);
                        }
                        mc_j1939Handler.Close();
                    }
                    // Everything read from devices is discarded, so the next run starts from fresh
                    // reads.
                    mc_j1939Handler = null;
                    Start.Content = "CAN Start";
                    mc_timer.IsEnabled = false;
                    Discover.IsEnabled = false;
                    DeviceList.Items.Clear();
                    DeviceList.IsEnabled = false;
                    T01Tab.IsEnabled = false;
                    SELRIVANTab.IsEnabled = false;
                    T01_Read.IsEnabled = false;
                    T01_Checksum.IsEnabled = false;
                    mc_T01.Config = null;
                    mc_T01.Info = null;
                    mc_SELRIVAN.Config = null;
                    mc_SELRIVAN.Info = null;
                    mc_SELRIVAN.Temp = null;
                    T01_Checksum_Value.Text = "";
                    T01_Checksum_Value.IsEnabled = false;
                    TabsEnabled(false);
                    Output.Clear();
                    Reset.IsEnabled = false;
                    CAN_DLL.Focusable = true;
                    // Library setup is offered again only when the loaded library has the setup
                    // export.
                    DLL_Config.IsEnabled = mc_canHandler.IsSetup;
                    // The CAN handler is stopped last, after the J1939 handler that used it has
                    // been closed.
                    mc_canHandler.Stop();
                }
            }

            //Discover Button
            else if (sender == Discover)
            {
                // Repeats the broadcast claim request, so nodes that joined later get listed.
                if (mc_j1939Handler != null)
                    mc_j1939Handler.AddrRequest(J1939Msg.AddrBcast);
            }

            //Read Button
            else if (sender == T01_Read)
                ReadFromDevice();

            //Write Button
            else if (sender == T01_Write)
            {
                // T01 is checked first, so when both handlers hold a configuration only the T01 is
                // written. The handler's config is replaced by a copy of the local edits before
                // sending, and Info is cleared.
                ConsoleLog("Device Write 0x" + mc_T01.Src.ToString("X").PadLeft(2, '0') + "\n");
                if (mc_T01.IsConfigured)
                {
                    mc_T01.Config = new T01Config(mc_localConfig);
                    mc_T01.Sendconfig(mc_j1939Handler);
                    mc_T01.Info = null;
                }
                else if (mc_SELRIVAN.IsConfigured)
                {
                    mc_SELRIVAN.Config = new SELRIVANConfig(mc_localConfigSELRIVAN);
                    mc_SELRIVAN.Sendconfig(mc_j1939Handler);
                    mc_SELRIVAN.Info = null;
                }
            }

            //Checksum Button
            else if (sender == T01_Checksum)
            {
                ConsoleLog("Device Checksum 0x" + mc_T01.Src.ToString("X").PadLeft(2, '0') + "\n");
                if (mc_j1939Handler != null)
                {
                    // Both Info objects are cleared so the checksum box can empty until a new
                    // answer arrives; the request itself goes through the T01 handler.
                    mc_T01.Info = null;
                    mc_SELRIVAN.Info = null;
                    mc_T01.RequestInfo(mc_j1939Handler);
                }
            }

            //Reset Button
            else if (sender == Reset)
                Output.Clear();

            //Address Claim
            else if (sender == Basic_AddrClaim)
            {
                // The check box maps to NetMgmt 1 or 0, and the text box is updated without firing
                // TextChanged.
                mc_localConfig.NetMgmt = (byte)((Basic_AddrClaim.IsChecked.Value) ? 1 : 0);
                UpdateTextBox(T01_Mgmt, mc_localConfig.NetMgmt.ToString());
            }

            //DLL File
            else if (sender == CAN_DLL)
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.DefaultExt = ".dll";
                dlg.Filter = "DLL Files (*.dll)|*.dll";
                // The default is a bare name, so the dialog starts in the current directory;
                // otherwise it starts in the folder of the saved path.
                if (CAN_DLL.Text == mc_defaultDLL)
                    dlg.InitialDirectory = System.IO.Directory.GetCurrentDirectory();
                else
                    dlg.InitialDirectory = System.IO.Path.GetDirectoryName(CAN_DLL.Text);
                // Only a different file is saved and loaded. A failed INI write is only logged,
                // and the file is still loaded.
                if ((dlg.ShowDialog() == true) && CAN_DLL.Text != dlg.FileName)
                {
                    Utilities.IniFile file = new Utilities.IniFile("");
                    if (!file.WriteString(mc_iniSectionCan, mc_iniKeyDll, dlg.FileName))
                        ConsoleLog("Unable to update INI file!\n");
                    CAN_DLL.Text = dlg.FileName;
                    CAN_DLL.ScrollToEnd();
                    LoadDLL();
                }
                // Moving focus and then clearing it leaves no control focused after the dialog.
                OwnAddress.Focus();
                Keyboard.ClearFocus();
            }

            //DLL Configure
            else if(sender == DLL_Config)
            {
                // Only a result of 1 reloads the library; Setup returns -1 when the library has no
                // setup export.
                if(mc_canHandler.Setup() == 1)
                    LoadDLL();
            }

            else if(mc_SELRIVAN.IsConfigured)
            { 
                //SELRIVAN Sensor Supply Off
                if (sender == SELRIVAN_SensorSupplyOff)
                {
                    // A supply voltage of 0 is how off is stored; TabsEnabled shows 0 with the Off
                    // button and an empty, disabled box.
                    UpdateTextBox(SELRIVAN_SensorSupplyVoltage, "", false);
                    mc_localConfigSELRIVAN.SensorSupplyV = 0.0;
                }


                //SELRIVAN Sensor Supply On
                else if (sender == SELRIVAN_SensorSupplyOn)
                {
                    // 2.000 is the lowest value the voltage box accepts, since TextChanged raises
                    // smaller entries to 2.000.
                    UpdateTextBox(SELRIVAN_SensorSupplyVoltage, "2.000");
                    mc_localConfigSELRIVAN.SensorSupplyV = 2.0;
                }

                //SELRIVAN Digital Output Control
                else if (sender == SELRIVAN_D01)
                    mc_localConfigSELRIVAN.Outputs[0].Value = SELRIVAN_D01.IsChecked.Value;
                else if (sender == SELRIVAN_D02)
                    mc_localConfigSELRIVAN.Outputs[1].Value = SELRIVAN_D02.IsChecked.Value;
                else if (sender == SELRIVAN_D03)
                    mc_localConfigSELRIVAN.Outputs[2].Value = SELRIVAN_D03.IsChecked.Value;

                //SELRIVAN MFI
                else if (sender == SELRIVAN_MFI_ActiveLow)
                    mc_localConfigSELRIVAN.MFInputs[SELRIVAN_MFISelector.SelectedIndex].ActiveLow = SELRIVAN_MFI_ActiveLow.IsChecked.Value;
                else if (sender == SELRIVAN_MFI_PullUp)
                    mc_localConfigSELRIVAN.MFInputs[SELRIVAN_MFISelector.SelectedIndex].PullUp = SELRIVAN_MFI_PullUp.IsChecked.Value;
                else if (sender == SELRIVAN_MFI_PullDown)
                    mc_localConfigSELRIVAN.MFInputs[SELRIVAN_MFISelector.SelectedIndex].PullDown = SELRIVAN_MFI_PullDown.IsChecked.Value;
                else if (sender == SELRIVAN_MFI_ShortOff)
                {
                    // As with the sensor supply, a threshold of 0 shows as off. The value 0.001,
                    // the lowest one TextChanged accepts, turns the threshold on.
                    mc_localConfigSELRIVAN.MFInputs[SELRIVAN_MFISelector.SelectedIndex].ThresholdShortV = 0;
                    UpdateMBCMFI(true);
                }
                else if (sender == SELRIVAN_MFI_ShortOn)
                {
                    mc_localConfigSELRIVAN.MFInputs[SELRIVAN_MFISelector.SelectedIndex].ThresholdShortV = 0.001;
                    UpdateMBCMFI(true);
                }
                else if (sender == SELRIVAN_MFI_OpenOff)
                {
                    mc_localConfigSELRIVAN.MFInputs[SELRIVAN_MFISelector.SelectedIndex].ThresholdOpenV = 0;
                    UpdateMBCMFI(true);
                }
                else if (sender == SELRIVAN_MFI_OpenOn)
                {
                    mc_localConfigSELRIVAN.MFInputs[SELRIVAN_MFISelector.SelectedIndex].ThresholdOpenV = 0.001;
                    UpdateMBCMFI(true);
                }

                //SELRIVAN Bridges
                else if (sender == SELRIVAN_Bridge_Off)
                {
                    // Frequency 0 is stored for off; the frequency box raises entries below 1 to
                    // 1.
                    BridgeSelected(SELRIVAN_BridgeSelector, mc_localConfigSELRIVAN).Frequency = 0;
                    UpdateSELRIVANBridge(true);
                }
                else if (sender == SELRIVAN_Bridge_On)
                {
                    // Selector indices 0 and 1 are the full bridges, and 2 to 5 are half bridges 0
                    // to 3; both kinds are enabled with the value 100.
                    if (SELRIVAN_BridgeSelector.SelectedIndex < 2)
                        mc_localConfigSELRIVAN.EnableFB(SELRIVAN_BridgeSelector.SelectedIndex, 100);
                    else
                        mc_localConfigSELRIVAN.EnableHB(SELRIVAN_BridgeSelector.SelectedIndex - 2, 100);
                    UpdateSELRIVANBridge(true);
                }
                else if (sender == SELRIVAN_Bridge_Duty)
                {
                    // Sample time 0 selects duty mode and 0.010 s selects current mode.
                    // UpdateSELRIVANBridge reads the mode back through IsDuty.
                    BridgeSelected(SELRIVAN_BridgeSelector, mc_localConfigSELRIVAN).SampleTime = 0;
                    UpdateSELRIVANBridge(true);
                }
                else if (sender == SELRIVAN_Bridge_Current)
                {
                    BridgeSelected(SELRIVAN_BridgeSelector, mc_localConfigSELRIVAN).SampleTime = 0.010;
                    UpdateSELRIVANBridge(true);
                }

                //SELRIVAN Operation
                else if (sender == SELRIVAN_Operate)
                {
                    // Toggles operation and sets the operate controls to match the handler's new
                    // state.
                    mc_SELRIVAN.Operate(mc_j1939Handler, !mc_SELRIVAN.IsOperating);
                    SELRIVAN_UpdateOperation(mc_SELRIVAN.IsOperating);
                }

                //SELRIVAN MFI Status
                else if ((sender == SELRIVAN_Status_SW_ID) && mc_SELRIVAN.IsConfigured)
                    UpdateSELRIVANSoftwareList();
                else if (sender == SELRIVAN_Status_SW_SW)
                    UpdateSELRIVANSoftwareList();

                //SELRIVAN Output Control
                else if (sender == SELRIVAN_Operate_D01)
                {
                    // The button's text is its on/off state, so the strings here and in
                    // SELRIVAN_UpdateOperation must match exactly.
                    if ((string)SELRIVAN_Operate_D01.Content == "Turn D01 On")
                    {
                        SELRIVAN_Operate_D01.Content = "Turn D01 Off";
                        mc_SELRIVAN.SetOutput(mc_j1939Handler, 0, true);
                    }
                    else
                    {
                        SELRIVAN_Operate_D01.Content = "Turn D01 On";
                        mc_SELRIVAN.SetOutput(mc_j1939Handler, 0, false);
                    }
                }
                else if (sender == SELRIVAN_Operate_D02)
                {
                    if ((string)SELRIVAN_Operate_D02.Content == "Turn D02 On")
                    {
                        SELRIVAN_Operate_D02.Content = "Turn D02 Off";
                        mc_SELRIVAN.SetOutput(mc_j1939Handler, 1, true);
                    }
                    else
                    {
                        SELRIVAN_Operate_D02.Content = "Turn D02 On";
                        mc_SELRIVAN.SetOutput(mc_j1939Handler, 1, false);
                    }
                }
                else if (sender == SELRIVAN_Operate_D03)
                {
                    if ((string)SELRIVAN_Operate_D03.Content == "Turn D03 On")
                    {
                        SELRIVAN_Operate_D03.Content = "Turn D03 Off";
                        mc_SELRIVAN.SetOutput(mc_j1939Handler, 2, true);
                    }
                    else
                    {
                        SELRIVAN_Operate_D03.Content = "Turn D03 On";
                        mc_SELRIVAN.SetOutput(mc_j1939Handler, 2, false);
                    }
                }

                //SELRIVAN Command Bridges
                else if (sender == SELRIVAN_Operate_Bridge_Set)
                {
                    // The values come straight from the sliders, whose ranges
                    // SELRIVAN_UpdateOperation sets for the selected bridge and mode.
                    byte bridgeIndex = (byte)SELRIVAN_Operate_BridgeSelector.SelectedIndex;
                    double dutyCurrent = SELRIVAN_Operate_DutyCurrent.Value;
                    double slew = SELRIVAN_Operate_Slew.Value;
                    if (bridgeIndex < 2)
                    {
                        // The duty or current command is chosen from the device config
                        // (mc_SELRIVAN.Config), not from the unsaved local edits.
                        if (mc_SELRIVAN.Config.FBridges[bridgeIndex].IsDuty)
                            mc_SELRIVAN.SetFBDuty(mc_j1939Handler, bridgeIndex, dutyCurrent, slew);
                        else
                            mc_SELRIVAN.SetFBCurrent(mc_j1939Handler, bridgeIndex, dutyCurrent, slew);
                    }
                    else
                    {
                        // Converts selector index 2 to 5 into half-bridge index 0 to 3.
                        bridgeIndex -= 2;
                        if (mc_SELRIVAN.Config.HBridges[bridgeIndex].IsDuty)
                            mc_SELRIVAN.SetHBDuty(mc_j1939Handler, bridgeIndex, dutyCurrent, slew);
                        else
                            mc_SELRIVAN.SetHBCurrent(mc_j1939Handler, bridgeIndex, dutyCurrent, slew);
                    }
                }
            }
        }

        /// <summary>
        /// Shared selection handler. Code that sets selections detaches it first, so only user
        /// choices arrive here.
        /// </summary>
        private void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //Device Selection
            if (sender == DeviceList)
            {
                // The device tabs stay disabled until the newly selected device's configuration
                // has been read.
                T01Tab.IsEnabled = false;
                SELRIVANTab.IsEnabled = false;
                T01_Checksum.IsEnabled = false;
                if (DeviceList.SelectedIndex >= 0)
                {
                    T01_Read.IsEnabled = true;
                    // The address is read from characters 2 and 3 of the list line written by
                    // OnTickEvent, so a line starting with 0x80 gives 0x80.
                    mc_T01.Src = byte.Parse(DeviceList.SelectedItem.ToString().Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                    mc_T01.Config = null;
                    TabsEnabled(false);
                    mc_T01.Info = null;
                    // Changing device stops any running SELRIVAN operation before the new device is
                    // read.
                    if (mc_SELRIVAN.IsOperating)
                    {
                        mc_SELRIVAN.Operate(mc_j1939Handler, false);
                        SELRIVAN_UpdateOperation(false);
                    }
                    // Both handlers watch the same node, and OnTickEvent feeds both until one of
                    // them holds a configuration.
                    mc_SELRIVAN.Src = mc_T01.Src;
                    mc_SELRIVAN.Config = null;
                    mc_SELRIVAN.Info = null;
                    mc_SELRIVAN.Temp = null;
                    // The read starts at once, so the tabs refill without pressing Read.
                    ReadFromDevice();
                }
                else
                    T01_Read.IsEnabled = false;
            }
            //Transmit Interval
            else if (sender == Basic_TxInterval)
            {
                // Index 0 to 7 maps to 10000, 5000, 2000, 1000, 500, 250, 100 and 10 ms;
                // Update_TxIntervalSelection maps the other way.
                switch (Basic_TxInterval.SelectedIndex)
                {
                    case 0:
                        mc_localConfig.PgTxCycleMs = 10000;
                        break;
                    case 1:
                        mc_localConfig.PgTxCycleMs = 5000;
                        break;
                    case 2:
                        mc_localConfig.PgTxCycleMs = 2000;
                        break;
                    case 3:
                        mc_localConfig.PgTxCycleMs = 1000;
                        break;
                    case 4:
                        mc_localConfig.PgTxCycleMs = 500;
                        break;
                    case 5:
                        mc_localConfig.PgTxCycleMs = 250;
                        break;
                    case 6:
                        mc_localConfig.PgTxCycleMs = 100;
                        break;
                    case 7:
                        mc_localConfig.PgTxCycleMs = 10;
                        break;
                    default:
                        break;
                }
                // Shows the chosen interval in the T01_TXCycle box without firing TextChanged.
                UpdateTextBox(T01_TXCycle, mc_localConfig.PgTxCycleMs.ToString());
            }
            //SELRIVAN Selectors
            else if (mc_SELRIVAN.IsConfigured)
            {
                // SELRIVAN_Tab_Config.IsEnabled is passed as the enable flag, so the refreshed
                // controls stay disabled while the tabs are disabled.
                if (sender == SELRIVAN_MFISelector)
                    UpdateMBCMFI(SELRIVAN_Tab_Config.IsEnabled);
                else if (sender == SELRIVAN_BridgeSelector)
                    UpdateSELRIVANBridge(SELRIVAN_Tab_Config.IsEnabled);
                else if (sender == SELRIVAN_MFI_Type)
                {
                    // The list index is cast straight to MFITypes, so the list's item order must
                    // follow the enum's order.
                    mc_localConfigSELRIVAN.MFInputs[SELRIVAN_MFISelector.SelectedIndex].Type = (MFI.MFITypes)SELRIVAN_MFI_Type.SelectedIndex;
                    // Redraws the MFI controls, because the type decides which check boxes are
                    // usable.
                    UpdateMBCMFI(SELRIVAN_Tab_Config.IsEnabled);
                }
                else if(sender == SELRIVAN_Status_MFISelector)
                    UpdateMBCMFIStatus(SELRIVAN_Tab_Config.IsEnabled);
                else if(sender == SELRIVAN_Status_BridgeSelector)
                    UpdateSELRIVANBridgeStatus(SELRIVAN_Tab_Config.IsEnabled);
                else if(sender == SELRIVAN_Operate_BridgeSelector)
                    SELRIVAN_UpdateOperation(true);
            }
        }

        /// <summary>
        /// Every field follows one pattern. The text is parsed into the local config, a parse
        /// failure is logged, and in finally the stored value is written back, so bad input reverts
        /// to the last good value and related boxes are refreshed. Writing back goes through
        /// UpdateTextBox, so it does not re-enter this handler, but setting Text moves the caret.
        /// </summary>
        private void TextChanged(object sender, TextChangedEventArgs e)
        {
            // The T01 fields are handled only while the T01 handler holds a configuration.
            if (mc_T01.IsConfigured)
            {
                //Unique ID
                if (sender == T01_Id)
                    try { mc_localConfig.Id = uint.Parse(T01_Id.Text); }
                    catch(Exception ex) { GeneralExceptionHandler(ex); }
                    finally { UpdateTextBox(T01_Id, mc_localConfig.Id.ToString()); }
                //Cluster Index
                else if (sender == T01_Index)
                    try { mc_localConfig.Index = byte.Parse(T01_Index.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally { UpdateTextBox(T01_Index, mc_localConfig.Index.ToString()); }
                //Address Claim
                else if (sender == T01_Mgmt)
                    try { mc_localConfig.NetMgmt = byte.Parse(T01_Mgmt.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally
                    {
                        UpdateTextBox(T01_Mgmt, mc_localConfig.NetMgmt.ToString());
                        // Keeps the check box in step with the number: any non-zero NetMgmt shows
                        // as checked.
                        UpdateCheckBox(Basic_AddrClaim, mc_localConfig.NetMgmt != 0);
                    }
                //Own Address
                else if (sender == T01_Node)
                    try { mc_localConfig.NetNode = byte.Parse(T01_Node.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally
                    {
                        UpdateTextBox(T01_Node, mc_localConfig.NetNode.ToString());
                        // Basic_CANId is rebuilt from the config after each field that feeds it
                        // here: node, priority, PGN, page and destination.
                        UpdateTextBox(Basic_CANId, "0x" + mc_localConfig.CANId.ToString("X").PadLeft(8, '0'));
                    }
                //Address Range
                else if (sender == T01_Range)
                    try { mc_localConfig.NetAddrRange = byte.Parse(T01_Range.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally
                    {
                        UpdateTextBox(T01_Range, mc_localConfig.NetAddrRange.ToString());
                        // The range is mirrored into the box on the Basic tab.
                        UpdateTextBox(Basic_Range, T01_Range.Text);
                    }
                //Priority
                else if (sender == T01_Priority)
                    try { mc_localConfig.PgPriority = byte.Parse(T01_Priority.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally
                    {
                        UpdateTextBox(T01_Priority, mc_localConfig.PgPriority.ToString());
                        UpdateTextBox(Basic_CANId, "0x" + mc_localConfig.CANId.ToString("X").PadLeft(8, '0'));
                    }
                //PGN
                else if (sender == T01_PGN)
                    try { mc_localConfig.PgPgn = ushort.Parse(T01_PGN.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally
                    {
                        UpdateTextBox(T01_PGN, mc_localConfig.PgPgn.ToString());
                        // A PGN change refreshes the destination box as well as the CAN
                        // identifier.
                        UpdateTextBox(T01_Dest, mc_localConfig.PgDest.ToString());
                        UpdateTextBox(Basic_CANId, "0x" + mc_localConfig.CANId.ToString("X").PadLeft(8, '0'));
                    }
                //Page
                else if (sender == T01_Page)
                    try { mc_localConfig.PgPage = byte.Parse(T01_Page.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally
                    {
                        UpdateTextBox(T01_Page, mc_localConfig.PgPage.ToString());
                        UpdateTextBox(Basic_CANId, "0x" + mc_localConfig.CANId.ToString("X").PadLeft(8, '0'));
                    }
                //Transmit Interval
                else if (sender == T01_TXCycle)
                    try { mc_localConfig.PgTxCycleMs = ushort.Parse(T01_TXCycle.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally
                    {
                        UpdateTextBox(T01_TXCycle, mc_localConfig.PgTxCycleMs.ToString());
                        // Moves the interval list to the nearest step at or below the typed value
                        // without changing the value.
                        Update_TxIntervalSelection(true);
                    }
                //Destination
                else if (sender == T01_Dest)
                    try { mc_localConfig.PgDest = byte.Parse(T01_Dest.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally
                    {
                        UpdateTextBox(T01_Dest, mc_localConfig.PgDest.ToString());
                        UpdateTextBox(Basic_CANId, "0x" + mc_localConfig.CANId.ToString("X").PadLeft(8, '0'));
                    }
                //DLC
                else if (sender == T01_DLC)
                    try { mc_localConfig.PgDlc = byte.Parse(T01_DLC.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally
                    {
                        UpdateTextBox(T01_DLC, mc_localConfig.PgDlc.ToString());
                        // DLC, start byte and SPN length each redraw the byte map and the sliders.
                        Update_BasicSPN(true);
                    }
                //Starting Byte
                else if (sender == T01_StartByte)
                    try { mc_localConfig.PgStartByte = byte.Parse(T01_StartByte.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally
                    {
                        UpdateTextBox(T01_StartByte, mc_localConfig.PgStartByte.ToString());
                        Update_BasicSPN(true);
                    }
                //SPN
                else if (sender == T01_SPN)
                    try { mc_localConfig.SpnNumber = uint.Parse(T01_SPN.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally { UpdateTextBox(T01_SPN, mc_localConfig.SpnNumber.ToString()); }
                //SPN Length
                else if (sender == T01_SPNLength)
                    try { mc_localConfig.SpnLen = byte.Parse(T01_SPNLength.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally 
                    {
                        UpdateTextBox(T01_SPNLength, mc_localConfig.SpnLen.ToString());
                        Update_BasicSPN(true);
                    }
                //Scaling Numerator
                else if (sender == T01_Numerator)
                    try { mc_localConfig.SpnScalingNum = ushort.Parse(T01_Numerator.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally
                    {
                        UpdateTextBox(T01_Numerator, mc_localConfig.SpnScalingNum.ToString());
                        // Shown as numerator / 1000 / denominator, so 500 over 1 shows 0.500. A
                        // denominator of 0 gives infinity rather than an exception, because the
                        // division is done in double.
                        UpdateTextBox(Basic_Scaling, DoubleToString((double)mc_localConfig.SpnScalingNum / 1000 / mc_localConfig.SpnScalingDen, 3));
                    }
                //Scaling Denominator
                else if (sender == T01_Denominator)
                    try { mc_localConfig.SpnScalingDen = ushort.Parse(T01_Denominator.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally
                    {
                        UpdateTextBox(T01_Denominator, mc_localConfig.SpnScalingDen.ToString());
                        UpdateTextBox(Basic_Scaling, DoubleToString((double)mc_localConfig.SpnScalingNum / 1000 / mc_localConfig.SpnScalingDen, 3));
                    }
                //Offset
                else if (sender == T01_Offset)
                    try { mc_localConfig.SpnOffset = uint.Parse(T01_Offset.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally
                    {
                        UpdateTextBox(T01_Offset, mc_localConfig.SpnOffset.ToString());
                        // The offset is stored as a positive count of thousandths and shown
                        // negated, so 40000 shows -40.000.
                        UpdateTextBox(Basic_Offset, DoubleToString((double)mc_localConfig.SpnOffset / -1000, 3));
                    }
                //Minimum
                else if (sender == T01_Min)
                    try { mc_localConfig.SpnMinTemp = int.Parse(T01_Min.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally
                    {
                        UpdateTextBox(T01_Min, mc_localConfig.SpnMinTemp.ToString());
                        // Minimum and maximum are stored in thousandths, so 85000 shows 85.000.
                        UpdateTextBox(Basic_Min, DoubleToString((double)mc_localConfig.SpnMinTemp / 1000, 3));
                    }
                //Maximum
                else if (sender == T01_Max)
                    try { mc_localConfig.SpnMaxTemp = int.Parse(T01_Max.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally
                    {
                        UpdateTextBox(T01_Max, mc_localConfig.SpnMaxTemp.ToString());
                        UpdateTextBox(Basic_Max, DoubleToString((double)mc_localConfig.SpnMaxTemp / 1000, 3));
                    }

                //Basic Address Range
                if (sender == Basic_Range)
                    try { mc_localConfig.NetAddrRange = byte.Parse(Basic_Range.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally
                    {
                        // The Basic tab boxes follow in a separate chain; Basic_Range and
                        // T01_Range mirror each other.
                        UpdateTextBox(Basic_Range, mc_localConfig.NetAddrRange.ToString());
                        UpdateTextBox(T01_Range, Basic_Range.Text);
                    }
                //Basic CANId
                else if (sender == Basic_CANId)
                {
                    // Rewriting the text resets the caret, so its position is saved here and put
                    // back at the end.
                    int index = Basic_CANId.CaretIndex;
                    try
                    {
                        // Only text of exactly ten characters starting with 0x is parsed; anything
                        // else is replaced by the current identifier. KeyEvent's one-character
                        // selection makes typing overwrite, so the length stays ten while editing.
                        if ((Basic_CANId.Text.Length == 10) && (Basic_CANId.Text.Substring(0, 2) == "0x"))
                            mc_localConfig.CANId = uint.Parse(Basic_CANId.Text.Substring(2), System.Globalization.NumberStyles.HexNumber);
                    }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally
                    {
                        // Setting CANId can change node, priority, PGN, page and destination, so
                        // all those boxes are refreshed from the config.
                        UpdateTextBox(Basic_CANId, "0x" + mc_localConfig.CANId.ToString("X").PadLeft(8, '0'), true);
                        UpdateTextBox(T01_Node, mc_localConfig.NetNode.ToString());
                        UpdateTextBox(T01_Priority, mc_localConfig.PgPriority.ToString());
                        UpdateTextBox(T01_PGN, mc_localConfig.PgPgn.ToString());
                        UpdateTextBox(T01_Page, mc_localConfig.PgPage.ToString());
                        UpdateTextBox(T01_Dest, mc_localConfig.PgDest.ToString());
                        Basic_CANId.CaretIndex = index;
                    }
                }
                //Basic Scaling
                else if (sender == Basic_Scaling)
                    try
                    {
                        // The reverse of the display formula: the value times 1000 becomes a
                        // numerator and denominator through RealToFraction, with a tolerance of
                        // 0.001.
                        Utilities.Formulas.Fraction scaling = Utilities.Formulas.RealToFraction(double.Parse(Basic_Scaling.Text) * 1000, 0.001);
                        mc_localConfig.SpnScalingNum = (ushort)scaling.N;
                        mc_localConfig.SpnScalingDen = (ushort)scaling.D;
                    }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally
                    {
                        UpdateTextBox(Basic_Scaling, DoubleToString((double)mc_localConfig.SpnScalingNum / 1000 / mc_localConfig.SpnScalingDen, 3));
                        UpdateTextBox(T01_Numerator, mc_localConfig.SpnScalingNum.ToString());
                        UpdateTextBox(T01_Denominator, mc_localConfig.SpnScalingDen.ToString());
                    }
                //Basic Offset
                else if (sender == Basic_Offset)
                    try { mc_localConfig.SpnOffset = (uint)(double.Parse(Basic_Offset.Text) * -1000); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally
                    {
                        UpdateTextBox(Basic_Offset, DoubleToString((double)mc_localConfig.SpnOffset / -1000, 3));
                        UpdateTextBox(T01_Offset, mc_localConfig.SpnOffset.ToString());
                    }
                //Basic Min
                else if (sender == Basic_Min)
                    try { mc_localConfig.SpnMinTemp = (int)(double.Parse(Basic_Min.Text) * 1000); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally
                    {
                        UpdateTextBox(Basic_Min, DoubleToString((double)mc_localConfig.SpnMinTemp / 1000, 3));
                        UpdateTextBox(T01_Min, mc_localConfig.SpnMinTemp.ToString());
                    }
                //Basic Max
                else if (sender == Basic_Max)
                    try { mc_localConfig.SpnMaxTemp = (int)(double.Parse(Basic_Max.Text) * 1000); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally
                    {
                        UpdateTextBox(Basic_Max, DoubleToString((double)mc_localConfig.SpnMaxTemp / 1000, 3));
                        UpdateTextBox(T01_Max, mc_localConfig.SpnMaxTemp.ToString());
                    }
            }
            // A separate block for the SELRIVAN boxes, active only while the SELRIVAN handler
            // holds a configuration. Several entries are clamped from below: the sensor supply to
            // 2.000, the short and open thresholds and the sample time to 0.001, and the bridge
            // frequency to 1. MFI fields act on the input picked in SELRIVAN_MFISelector, and
            // bridge fields on the one picked in SELRIVAN_BridgeSelector.
            if (mc_SELRIVAN.IsConfigured)
            {
                //SELRIVAN ID
                if (sender == SELRIVAN_Id)
                    try { mc_localConfigSELRIVAN.Id = ulong.Parse(SELRIVAN_Id.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally { UpdateTextBox(SELRIVAN_Id, mc_localConfigSELRIVAN.Id.ToString()); }

                //Cluster Index
                else if (sender == SELRIVAN_Index)
                    try { mc_localConfigSELRIVAN.Index = byte.Parse(SELRIVAN_Index.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally { UpdateTextBox(SELRIVAN_Index, mc_localConfigSELRIVAN.Index.ToString()); }

                //Sensor Supply Voltage
                else if (sender == SELRIVAN_SensorSupplyVoltage)
                    try { mc_localConfigSELRIVAN.SensorSupplyV = Math.Max(double.Parse(SELRIVAN_SensorSupplyVoltage.Text), 2.000); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally { UpdateTextBox(SELRIVAN_SensorSupplyVoltage, DoubleToString(mc_localConfigSELRIVAN.SensorSupplyV, 3)); }

                //SELRIVAN MFI
                else if (sender == SELRIVAN_MFI_Debounce)
                    try { mc_localConfigSELRIVAN.MFInputs[SELRIVAN_MFISelector.SelectedIndex].DebounceTimeS = double.Parse(SELRIVAN_MFI_Debounce.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally { UpdateTextBox(SELRIVAN_MFI_Debounce, DoubleToString(mc_localConfigSELRIVAN.MFInputs[SELRIVAN_MFISelector.SelectedIndex].DebounceTimeS, 6)); }
                else if (sender == SELRIVAN_MFI_Filter)
                    try { mc_localConfigSELRIVAN.MFInputs[SELRIVAN_MFISelector.SelectedIndex].FilterTimeS = double.Parse(SELRIVAN_MFI_Filter.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally { UpdateTextBox(SELRIVAN_MFI_Filter, DoubleToString(mc_localConfigSELRIVAN.MFInputs[SELRIVAN_MFISelector.SelectedIndex].FilterTimeS, 4)); }
                else if (sender == SELRIVAN_MFI_ThresholdShort)
                    try { mc_localConfigSELRIVAN.MFInputs[SELRIVAN_MFISelector.SelectedIndex].ThresholdShortV = Math.Max(double.Parse(SELRIVAN_MFI_ThresholdShort.Text), 0.001); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally { UpdateTextBox(SELRIVAN_MFI_ThresholdShort, DoubleToString(mc_localConfigSELRIVAN.MFInputs[SELRIVAN_MFISelector.SelectedIndex].ThresholdShortV, 3)); }
                else if (sender == SELRIVAN_MFI_ThresholdOpen)
                    try { mc_localConfigSELRIVAN.MFInputs[SELRIVAN_MFISelector.SelectedIndex].ThresholdOpenV = Math.Max(double.Parse(SELRIVAN_MFI_ThresholdOpen.Text), 0.001); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally { UpdateTextBox(SELRIVAN_MFI_ThresholdOpen, DoubleToString(mc_localConfigSELRIVAN.MFInputs[SELRIVAN_MFISelector.SelectedIndex].ThresholdOpenV, 3)); }

                //SELRIVAN Bridge
                else if (sender == SELRIVAN_Bridge_Frequency)
                    try { BridgeSelected(SELRIVAN_BridgeSelector, mc_localConfigSELRIVAN).Frequency = Math.Max(ushort.Parse(SELRIVAN_Bridge_Frequency.Text), (ushort)1); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally { UpdateTextBox(SELRIVAN_Bridge_Frequency, BridgeSelected(SELRIVAN_BridgeSelector, mc_localConfigSELRIVAN).Frequency.ToString()); }
                else if (sender == SELRIVAN_Bridge_SetPoint)
                    try { BridgeSelected(SELRIVAN_BridgeSelector, mc_localConfigSELRIVAN).SetPoint = int.Parse(SELRIVAN_Bridge_SetPoint.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally { UpdateTextBox(SELRIVAN_Bridge_SetPoint, BridgeSelected(SELRIVAN_BridgeSelector, mc_localConfigSELRIVAN).SetPoint.ToString()); }
                else if (sender == SELRIVAN_Bridge_P)
                    try { BridgeSelected(SELRIVAN_BridgeSelector, mc_localConfigSELRIVAN).P = double.Parse(SELRIVAN_Bridge_P.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally { UpdateTextBox(SELRIVAN_Bridge_P, DoubleToString(BridgeSelected(SELRIVAN_BridgeSelector, mc_localConfigSELRIVAN).P, 3)); }
                else if (sender == SELRIVAN_Bridge_I)
                    try { BridgeSelected(SELRIVAN_BridgeSelector, mc_localConfigSELRIVAN).I = double.Parse(SELRIVAN_Bridge_I.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally { UpdateTextBox(SELRIVAN_Bridge_I, DoubleToString(BridgeSelected(SELRIVAN_BridgeSelector, mc_localConfigSELRIVAN).I, 3)); }
                else if (sender == SELRIVAN_Bridge_D)
                    try { BridgeSelected(SELRIVAN_BridgeSelector, mc_localConfigSELRIVAN).D = double.Parse(SELRIVAN_Bridge_D.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally { UpdateTextBox(SELRIVAN_Bridge_D, DoubleToString(BridgeSelected(SELRIVAN_BridgeSelector, mc_localConfigSELRIVAN).D, 3)); }
                else if (sender == SELRIVAN_Bridge_SampleTime)
                    try { BridgeSelected(SELRIVAN_BridgeSelector, mc_localConfigSELRIVAN).SampleTime = Math.Max(double.Parse(SELRIVAN_Bridge_SampleTime.Text), 0.001); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally { UpdateTextBox(SELRIVAN_Bridge_SampleTime, DoubleToString(BridgeSelected(SELRIVAN_BridgeSelector, mc_localConfigSELRIVAN).SampleTime, 3)); }
                else if (sender == SELRIVAN_Bridge_LimitMin)
                    try { BridgeSelected(SELRIVAN_BridgeSelector, mc_localConfigSELRIVAN).LimitMinPct = double.Parse(SELRIVAN_Bridge_LimitMin.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally { UpdateTextBox(SELRIVAN_Bridge_LimitMin, DoubleToString(BridgeSelected(SELRIVAN_BridgeSelector, mc_localConfigSELRIVAN).LimitMinPct, 2)); }
                else if (sender == SELRIVAN_Bridge_LimitMax)
                    try { BridgeSelected(SELRIVAN_BridgeSelector, mc_localConfigSELRIVAN).LimitMaxPct = double.Parse(SELRIVAN_Bridge_LimitMax.Text); }
                    catch (Exception ex) { GeneralExceptionHandler(ex); }
                    finally { UpdateTextBox(SELRIVAN_Bridge_LimitMax, DoubleToString(BridgeSelected(SELRIVAN_BridgeSelector, mc_localConfigSELRIVAN).LimitMaxPct, 2)); }
            }
        }

        /// <summary>
        /// Selecting one character on every key press makes typed characters replace text rather
        /// than insert it, which keeps the ten-character form Basic_CANId needs.
        /// </summary>
        private void KeyEvent(object sender, KeyEventArgs e)
        {
            if ((sender == Basic_CANId) && e.IsDown)
                Basic_CANId.SelectionLength = 1;
        }

        private void ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (sender == Basic_DLC)
            {
                // Slider values are whole numbers because of snapping, so the cast drops nothing.
                mc_localConfig.PgDlc = (byte)e.NewValue;
                Update_BasicSPN(true);
                // The T01 tab box is updated to match the slider.
                UpdateTextBox(T01_DLC, mc_localConfig.PgDlc.ToString());
            }
            else if (sender == Basic_StartByte)
            {
                mc_localConfig.PgStartByte = (byte)e.NewValue;
                Update_BasicSPN(true);
                UpdateTextBox(T01_StartByte, mc_localConfig.PgStartByte.ToString());
            }
            else if (sender == Basic_SPNSize)
            {
                // The SPN size slider has no 3-byte step: position 3 means 4 bytes, and
                // Update_BasicSPN maps lengths above 2 back to position 3.
                mc_localConfig.SpnLen = (e.NewValue == 3) ? (byte)4 : (byte)e.NewValue;
                Update_BasicSPN(true);
                UpdateTextBox(T01_SPNLength, mc_localConfig.SpnLen.ToString());
            }
            else if(sender == SELRIVAN_Operate_DutyCurrent)
                SELRIVAN_UpdateOperation(true);
            else if(sender == SELRIVAN_Operate_Slew)
                SELRIVAN_UpdateOperation(true);

        }

        private void CAN_DLL_Loaded(object sender, RoutedEventArgs e)
        {
            // Scrolls so the file name at the end of a long path stays visible.
            CAN_DLL.ScrollToEnd();
        }
        //---------- Timer Function ----------
        private void OnTickEvent(object source, EventArgs e)
        {
            // Runs every 10 ms while started and does nothing until a J1939Handler exists.
            if (mc_j1939Handler != null)
            {
                // Cycle also sends pending transport frames and may sleep between them, all on the
                // UI thread.
                mc_j1939Handler.Cycle();
                while (mc_j1939Handler.Count > 0)
                {
                    var msg = mc_j1939Handler.GetMessage();
                    // Until a device is recognised, both handlers see every message. Afterwards
                    // only the configured one does, with the T01 preferred if both are configured.
                    if (!mc_T01.IsConfigured && !mc_SELRIVAN.IsConfigured)
                    {
                        mc_T01.Process(msg);
                        mc_SELRIVAN.Process(msg);
                    }
                    else if (mc_T01.IsConfigured)
                        mc_T01.Process(msg);
                    else
                        mc_SELRIVAN.Process(msg);
                }
                // The slower work below runs at most once per second.
                if (mc_watch.ElapsedMilliseconds > 1000)
                {
                    mc_watch.Restart();
                    var nodeList = mc_j1939Handler.NodeList();
                    for (int i = 0; i < nodeList.Count; i++)
                    {
                        // The line holds 0x and the two-digit address, five spaces, then 0x and
                        // the NAME as 16 hex digits. SelectionChanged reads the address back from
                        // characters 2 and 3.
                        string line = "0x" + nodeList[i].ToString("X").PadLeft(2, '0');
                        ulong name = 0;
                        var bytes = new byte[8];
                        mc_j1939Handler.GetName(nodeList[i]).Data().CopyTo(bytes);
                        // Reversing the bytes and then shifting each one in makes the first data
                        // byte the least significant, so bytes 01 to 08 give 0x0807060504030201.
                        Array.Reverse(bytes);
                        foreach (var b in bytes)
                        {
                            name <<= 8;
                            name |= b;
                        }
                        line += "     0x" + name.ToString("X").PadLeft(16, '0');
                        // Existing lines are replaced only when their text changed, new ones are
                        // appended, and surplus ones are removed from the end.
                        if (DeviceList.Items.Count > i)
                        {
                            if ((string)DeviceList.Items[i] != line)
                                DeviceList.Items[i] = line;
                        }
                        else
                            DeviceList.Items.Add(line);
                    }
                    // Removes lines past the end of the node list, starting from the last one.
                    for (int i = DeviceList.Items.Count; i > nodeList.Count; i--)
                        DeviceList.Items.RemoveAt(i - 1);
                    // The checksum is shown once, padded to five digits (42 shows 00042), with the
                    // T01 checked first. It is cleared when neither handler has info.
                    if (mc_T01.IsInfoed && (T01_Checksum_Value.Text == ""))
                    {
                        T01_Checksum_Value.Text = mc_T01.Info.Crc.ToString().PadLeft(5, '0');
                        T01_Checksum_Value.IsEnabled = true;
                    }
                    else if (mc_SELRIVAN.IsInfoed && (T01_Checksum_Value.Text == ""))
                    {
                        T01_Checksum_Value.Text = mc_SELRIVAN.Info.Crc.ToString().PadLeft(5, '0');
                        T01_Checksum_Value.IsEnabled = true;
                    }
                    else if (!mc_T01.IsInfoed && !mc_SELRIVAN.IsInfoed && T01_Checksum_Value.Text != "")
                    {
                        T01_Checksum_Value.Text = "";
                        T01_Checksum_Value.IsEnabled = false;
                    }
                    // The checksum button is usable whenever either device is configured.
                    if ((mc_T01.IsConfigured || mc_SELRIVAN.IsConfigured) != T01_Checksum.IsEnabled)
                        T01_Checksum.IsEnabled = mc_T01.IsConfigured || mc_SELRIVAN.IsConfigured;
                    if (mc_T01.IsConfigured != T01Tab.IsEnabled)
                    {
                        T01Tab.IsEnabled = mc_T01.IsConfigured;
                        // A device whose configuration has just arrived gets its tab selected.
                        if (mc_T01.IsConfigured && DeviceTabs.SelectedItem != T01Tab)
                            DeviceTabs.SelectedItem = T01Tab;
                    }
                    if (mc_SELRIVAN.IsConfigured != SELRIVANTab.IsEnabled)
                    {
                        SELRIVANTab.IsEnabled = mc_SELRIVAN.IsConfigured;
                        if (mc_SELRIVAN.IsConfigured && DeviceTabs.SelectedItem != SELRIVANTab)
                            DeviceTabs.SelectedItem = SELRIVANTab;
                    }
                    // Re-syncs every dependent control each second.
                    TabsEnabled(true);
                    if (SELRIVAN_DM1List.IsEnabled)
                    {
                        // The DM1 list is updated in place, the same way as the device list.
                        var hold = mc_SELRIVAN.DM1.DM1List;
                        for (int i = 0; i < hold.Count; i++)
                        {
                            string line = SELRIVANHandler.MBCDM1Text(hold[i]);
                            if (SELRIVAN_DM1List.Items.Count > i)
                            {
                                if ((string)SELRIVAN_DM1List.Items[i] != line)
                                    SELRIVAN_DM1List.Items[i] = line;
                            }
                            else
                                SELRIVAN_DM1List.Items.Add(line);
                        }
                        for (int i = SELRIVAN_DM1List.Items.Count; i > hold.Count; i--)
                            SELRIVAN_DM1List.Items.RemoveAt(i - 1);
                    }
                }
            }
        }

        //---------- Routines ----------
        private void TabsEnabled(bool oq_enable)
        {
            //Temperature
            bool enabled = oq_enable && (mc_T01.IsTempGood || (mc_SELRIVAN.IsTempGood && mc_SELRIVAN.IsConfigured));
            // The T01 temperature takes precedence. The SELRIVAN temperature is shown only while the
            // SELRIVAN is configured and the T01 has no good reading.
            string text_F = (enabled) ? (mc_T01.IsTempGood) ? mc_T01.TempF.ToString() : mc_SELRIVAN.TempF.ToString() : "";
            string text_C = (enabled) ? (mc_T01.IsTempGood) ? mc_T01.TempC.ToString() : mc_SELRIVAN.TempC.ToString() : "";
            // Text is rewritten when the enabled state flips, or when the box stays enabled and
            // the value changed.
            if (T01_Temp_F.IsEnabled != enabled)
            {
                T01_Temp_F.IsEnabled = enabled;
                T01_Temp_F.Text = text_F;
            }
            else if (enabled && T01_Temp_F.Text != text_F)
                T01_Temp_F.Text = text_F;
            if (T01_Temp_C.IsEnabled != enabled)
            {
                T01_Temp_C.IsEnabled = enabled;
                T01_Temp_C.Text = text_C;
            }
            else if (enabled && T01_Temp_C.Text != text_C)
                T01_Temp_C.Text = text_C;
            //Write Button
            enabled = oq_enable && (mc_T01.IsConfigured || mc_SELRIVAN.IsConfigured);
            // Write stays disabled while the SELRIVAN is operating.
            if (T01_Write.IsEnabled != (enabled && !mc_SELRIVAN.IsOperating))
                T01_Write.IsEnabled = enabled && !mc_SELRIVAN.IsOperating;

            //Tabs
            enabled = oq_enable && mc_T01.IsConfigured;
            // This block runs only when the T01 tabs change state, not on every refresh, so local
            // edits survive the TabsEnabled(true) call each second.
            if (T01_Tab_Basic.IsEnabled != enabled)
            {
                // The copy is taken from the device config only when none exists yet.
                if ((mc_localConfig == null) & enabled)
                    mc_localConfig = new T01Config(mc_T01.Config);
                UpdateTextBox(T01_Id, mc_localConfig.Id.ToString(), enabled);
                UpdateTextBox(T01_Index, mc_localConfig.Index.ToString(), enabled);
                UpdateTextBox(T01_Mgmt, mc_localConfig.NetMgmt.ToString(), enabled);
                UpdateCheckBox(Basic_AddrClaim, mc_localConfig.NetMgmt != 0, enabled);
                UpdateTextBox(T01_Node, mc_localConfig.NetNode.ToString(), enabled);
                UpdateTextBox(T01_Range, mc_localConfig.NetAddrRange.ToString(), enabled);
                UpdateTextBox(Basic_Range, T01_Range.Text, enabled);
                UpdateTextBox(T01_Priority, mc_localConfig.PgPriority.ToString(), enabled);
                UpdateTextBox(T01_PGN, mc_localConfig.PgPgn.ToString(), enabled);
                UpdateTextBox(T01_Page, mc_localConfig.PgPage.ToString(), enabled);
                UpdateTextBox(T01_TXCycle, mc_localConfig.PgTxCycleMs.ToString(), enabled);
                UpdateTextBox(T01_Dest, mc_localConfig.PgDest.ToString(), enabled);
                UpdateTextBox(T01_DLC, mc_localConfig.PgDlc.ToString(), enabled);
                UpdateTextBox(T01_StartByte, mc_localConfig.PgStartByte.ToString(), enabled);
                UpdateTextBox(T01_SPN, mc_localConfig.SpnNumber.ToString(), enabled);
                UpdateTextBox(T01_SPNLength, mc_localConfig.SpnLen.ToString(), enabled);
                UpdateTextBox(T01_Numerator, mc_localConfig.SpnScalingNum.ToString(), enabled);
                UpdateTextBox(T01_Denominator, mc_localConfig.SpnScalingDen.ToString(), enabled);
                UpdateTextBox(Basic_Scaling, DoubleToString((double)mc_localConfig.SpnScalingNum / 1000 / mc_localConfig.SpnScalingDen, 3), enabled);
                UpdateTextBox(T01_Offset, mc_localConfig.SpnOffset.ToString(), enabled);
                UpdateTextBox(Basic_Offset, DoubleToString((double)mc_localConfig.SpnOffset / -1000, 3), enabled);
                UpdateTextBox(T01_Min, mc_localConfig.SpnMinTemp.ToString(), enabled);
                UpdateTextBox(Basic_Min, DoubleToString((double)mc_localConfig.SpnMinTemp / 1000, 3), enabled);
                UpdateTextBox(T01_Max, mc_localConfig.SpnMaxTemp.ToString(), enabled);
                UpdateTextBox(Basic_Max, DoubleToString((double)mc_localConfig.SpnMaxTemp / 1000, 3), enabled);
                // The CAN identifier box is filled after all of its components.
                UpdateTextBox(Basic_CANId, "0x" + mc_localConfig.CANId.ToString("X").PadLeft(8, '0'), enabled);
                Update_TxIntervalSelection(enabled);
                Update_BasicSPN(enabled);
                T01_Tab_Basic.IsEnabled = enabled;
                T01_Tab_Advanced.IsEnabled = enabled;
                // Unsaved T01 edits are discarded when the tabs are disabled.
                if (!enabled)
                    mc_localConfig = null;
            }
            // Unlike the block further down, the live status part runs on every call while
            // enabled.
            enabled = oq_enable && mc_SELRIVAN.IsConfigured;
            if (enabled)
            {
                // Live status is shown only while the SELRIVAN is operating; otherwise these boxes stay
                // empty.
                UpdateMBCMFIStatus(enabled && mc_SELRIVAN.IsOperating);
                UpdateSELRIVANBridgeStatus(enabled && mc_SELRIVAN.IsOperating);
                SELRIVAN_Status_Runtime.IsEnabled = enabled && mc_SELRIVAN.IsOperating;
                SELRIVANHistory history = mc_SELRIVAN.OutputStatus.c_history;
                // Runtime is shown only when the history is good, holds at least two values, and
                // the second value is within MaxValue.
                string runtime = (history.IsGood && (history.Value.Count > 1) && (history.Value[1] <= history.MaxValue)) ? DoubleToString(history.RuntimeHr, 2) : "";
                if (SELRIVAN_Status_Runtime.Text != runtime)
                    SELRIVAN_Status_Runtime.Text = runtime;
                // The software list is filled once, the first time data for the chosen view is
                // present.
                if(SELRIVAN_SoftwareList.Items.Count == 0)
                {
                    if ((SELRIVAN_Status_SW_ID.IsChecked.Value && (mc_SELRIVAN.ECUID.Count != 0))
                    || (SELRIVAN_Status_SW_SW.IsChecked.Value && (mc_SELRIVAN.ECUSoftware.Count != 0)))
                        UpdateSELRIVANSoftwareList();
                }
            }
            // Runs only when the SELRIVAN tabs change state, like the T01 block above.
            if (SELRIVAN_Tab_Config.IsEnabled != enabled)
            {
                if ((mc_localConfigSELRIVAN == null) & enabled)
                {
                    mc_localConfigSELRIVAN = new SELRIVANConfig(mc_SELRIVAN.Config);
                    // Software and ID data are requested once, together with creating the local
                    // SELRIVAN copy.
                    mc_SELRIVAN.RequestSoftware(mc_j1939Handler);
                }
                UpdateTextBox(SELRIVAN_Id, mc_localConfigSELRIVAN.Id.ToString(), enabled);
                UpdateTextBox(SELRIVAN_Index, mc_localConfigSELRIVAN.Index.ToString(), enabled);
                //Sensor Voltage
                SELRIVAN_SensorSupplyOff.IsEnabled = enabled;
                SELRIVAN_SensorSupplyOn.IsEnabled = enabled;
                // A supply of 0 shows as Off with an empty, disabled box.
                if (mc_localConfigSELRIVAN.SensorSupplyV == 0)
                {
                    UpdateTextBox(SELRIVAN_SensorSupplyVoltage, "", false);
                    CheckRadioButton(SELRIVAN_SensorSupplyOff);
                }
                else
                {
                    UpdateTextBox(SELRIVAN_SensorSupplyVoltage, DoubleToString(mc_localConfigSELRIVAN.SensorSupplyV, 3), enabled);
                    CheckRadioButton(SELRIVAN_SensorSupplyOn);
                }
                //Digital Outputs
                UpdateCheckBox(SELRIVAN_D01, mc_localConfigSELRIVAN.Outputs[0].Value, enabled);
                UpdateCheckBox(SELRIVAN_D02, mc_localConfigSELRIVAN.Outputs[1].Value, enabled);
                UpdateCheckBox(SELRIVAN_D03, mc_localConfigSELRIVAN.Outputs[2].Value, enabled);
                //MFIs
                UpdateMBCMFI(enabled);
                //Bridges
                UpdateSELRIVANBridge(enabled);

                // The config, operation and status tabs share one enabled state.
                SELRIVAN_Tab_Config.IsEnabled = enabled;
                SELRIVAN_Tab_Operation.IsEnabled = enabled;
                SELRIVAN_Tab_Status.IsEnabled = enabled;
                SELRIVAN_Operate.IsEnabled = enabled;
                SELRIVAN_DM1List.IsEnabled = enabled;
                // Called again here with the new state, so the status boxes follow the change at
                // once.
                UpdateMBCMFIStatus(enabled);
                UpdateSELRIVANBridgeStatus(enabled);
                SELRIVAN_Status_SW_ID.IsEnabled = enabled;
                SELRIVAN_Status_SW_SW.IsEnabled = enabled;
                SELRIVAN_SoftwareList.IsEnabled = enabled;

                // Unsaved SELRIVAN edits and the shown data are dropped when the tabs are
                // disabled.
                if (!enabled)
                {
                    mc_localConfigSELRIVAN = null;
                    SELRIVAN_Status_Runtime.Text = "";
                    SELRIVAN_SoftwareList.Items.Clear();
                }
            }
        }

        /// <summary>
        /// Shows the MFI picked in SELRIVAN_MFISelector from the local copy. The active-low and
        /// pull check boxes are usable only for types other than deactivated and the two voltage
        /// types, and a threshold of 0 shows as Off.
        /// </summary>
        private void UpdateMBCMFI(bool oq_enabled)
        {
            SELRIVAN_MFISelector.IsEnabled = oq_enabled;
            MFI.MFITypes type = mc_localConfigSELRIVAN.MFInputs[SELRIVAN_MFISelector.SelectedIndex].Type;
            bool nonVoltage = ((type != MFI.MFITypes.MFITypeDeactivated) && (type != MFI.MFITypes.MFITypeVoltage10) && (type != MFI.MFITypes.MFITypeVoltage35));
            // The list index is the enum value, matching the cast in SelectionChanged.
            UpdateSelection(SELRIVAN_MFI_Type, (byte)type, oq_enabled);
            //Filter Debounce
            UpdateTextBox(SELRIVAN_MFI_Debounce, DoubleToString(mc_localConfigSELRIVAN.MFInputs[SELRIVAN_MFISelector.SelectedIndex].DebounceTimeS, 6), oq_enabled);
            UpdateTextBox(SELRIVAN_MFI_Filter, DoubleToString(mc_localConfigSELRIVAN.MFInputs[SELRIVAN_MFISelector.SelectedIndex].FilterTimeS, 4), oq_enabled);
            //Pull/Low Checkboxes
            UpdateCheckBox(SELRIVAN_MFI_ActiveLow, mc_localConfigSELRIVAN.MFInputs[SELRIVAN_MFISelector.SelectedIndex].ActiveLow, oq_enabled && nonVoltage);
            UpdateCheckBox(SELRIVAN_MFI_PullUp, mc_localConfigSELRIVAN.MFInputs[SELRIVAN_MFISelector.SelectedIndex].PullUp, oq_enabled && nonVoltage);
            UpdateCheckBox(SELRIVAN_MFI_PullDown, mc_localConfigSELRIVAN.MFInputs[SELRIVAN_MFISelector.SelectedIndex].PullDown, oq_enabled && nonVoltage);
            //Short Thresholds
            SELRIVAN_MFI_ShortOff.IsEnabled = oq_enabled;
            SELRIVAN_MFI_ShortOn.IsEnabled = oq_enabled;
            if (mc_localConfigSELRIVAN.MFInputs[SELRIVAN_MFISelector.SelectedIndex].ThresholdShortV == 0)
            {
                UpdateTextBox(SELRIVAN_MFI_ThresholdShort, "", false);
                CheckRadioButton(SELRIVAN_MFI_ShortOff);
            }
            else
            {
                UpdateTextBox(SELRIVAN_MFI_ThresholdShort, DoubleToString(mc_localConfigSELRIVAN.MFInputs[SELRIVAN_MFISelector.SelectedIndex].ThresholdShortV, 3), oq_enabled);
                CheckRadioButton(SELRIVAN_MFI_ShortOn);
            }
            //Open Thresholds
            SELRIVAN_MFI_OpenOff.IsEnabled = oq_enabled;
            SELRIVAN_MFI_OpenOn.IsEnabled = oq_enabled;
            if (mc_localConfigSELRIVAN.MFInputs[SELRIVAN_MFISelector.SelectedIndex].ThresholdOpenV == 0)
            {
                UpdateTextBox(SELRIVAN_MFI_ThresholdOpen, "", false);
                CheckRadioButton(SELRIVAN_MFI_OpenOff);
            }
            else
            {
                UpdateTextBox(SELRIVAN_MFI_ThresholdOpen, DoubleToString(mc_localConfigSELRIVAN.MFInputs[SELRIVAN_MFISelector.SelectedIndex].ThresholdOpenV, 3), oq_enabled);
                CheckRadioButton(SELRIVAN_MFI_OpenOn);
            }
        }

        /// <summary>
        /// Maps selector index 0 and 1 to the full bridges and 2 to 5 to half bridges 0 to 3,
        /// returning either as FBridge. Any other index, including -1 for no selection, throws
        /// InvalidOperationException.
        /// </summary>
        private FBridge BridgeSelected(Selector oc_selector, SELRIVANConfig oc_selrivanConfig)
        {
            switch (oc_selector.SelectedIndex)
            {
                case 0:
                case 1:
                    return oc_selrivanConfig.FBridges[oc_selector.SelectedIndex];
                case 2:
                case 3:
                case 4:
                case 5:
                    return oc_selrivanConfig.HBridges[oc_selector.SelectedIndex - 2];
                default:
                    throw new System.InvalidOperationException("No valid bridge");
            }

        }
        /// <summary>
        /// Shows the bridge picked in SELRIVAN_BridgeSelector from the local SELRIVAN copy; a
        /// disabled bridge shows Off with an empty frequency box.
        /// </summary>
        private void UpdateSELRIVANBridge(bool oq_enabled)
        {
            SELRIVAN_BridgeSelector.IsEnabled = oq_enabled;
            FBridge hold = BridgeSelected(SELRIVAN_BridgeSelector, mc_localConfigSELRIVAN);

            //Bridge Enabled
            SELRIVAN_Bridge_Off.IsEnabled = oq_enabled;
            SELRIVAN_Bridge_On.IsEnabled = oq_enabled;
            if (!hold.IsEnabled)
            {
                UpdateTextBox(SELRIVAN_Bridge_Frequency, "", false);
                CheckRadioButton(SELRIVAN_Bridge_Off);
            }
            else
            {
                UpdateTextBox(SELRIVAN_Bridge_Frequency, hold.Frequency.ToString(), oq_enabled);
                CheckRadioButton(SELRIVAN_Bridge_On);
            }
            //Set Point
            UpdateTextBox(SELRIVAN_Bridge_SetPoint, DoubleToString(hold.SetPoint, 6), oq_enabled);
            //PID Values
            UpdateTextBox(SELRIVAN_Bridge_P, DoubleToString(hold.P, 3), oq_enabled);
            UpdateTextBox(SELRIVAN_Bridge_I, DoubleToString(hold.I, 3), oq_enabled);
            UpdateTextBox(SELRIVAN_Bridge_D, DoubleToString(hold.D, 3), oq_enabled);
            //Duty/Current
            SELRIVAN_Bridge_Duty.IsEnabled = oq_enabled;
            SELRIVAN_Bridge_Current.IsEnabled = oq_enabled;
            if (hold.IsDuty)
            {
                UpdateTextBox(SELRIVAN_Bridge_SampleTime, "", false);
                CheckRadioButton(SELRIVAN_Bridge_Duty);
                // The label text is swapped in place between (A) and (%), so it must contain one
                // of these markers.
                SELRIVAN_Bridge_SetPoint_Text.Text = SELRIVAN_Bridge_SetPoint_Text.Text.Replace("(A)", "(%)");
            }
            else
            {
                UpdateTextBox(SELRIVAN_Bridge_SampleTime, DoubleToString(hold.SampleTime, 3), oq_enabled);
                CheckRadioButton(SELRIVAN_Bridge_Current);
                SELRIVAN_Bridge_SetPoint_Text.Text = SELRIVAN_Bridge_SetPoint_Text.Text.Replace("(%)", "(A)");
            }
            //Limits
            UpdateTextBox(SELRIVAN_Bridge_LimitMin, DoubleToString(hold.LimitMinPct, 2), oq_enabled);
            UpdateTextBox(SELRIVAN_Bridge_LimitMax, DoubleToString(hold.LimitMaxPct, 2), oq_enabled);
        }

        /// <summary>
        /// oq_enabled is true while the SELRIVAN is operating. The output buttons go back to their
        /// On text only when leaving the operating state, and every enable flag comes from the
        /// device config, not the local edits.
        /// </summary>
        private void SELRIVAN_UpdateOperation(bool oq_enabled)
        {
            string text;
            if (oq_enabled)
            {
                text = "Stop Operating";
                if ((string)SELRIVAN_Operate.Content != text)
                    SELRIVAN_Operate.Content = text;
            }
            else
            {
                if ((string)SELRIVAN_Operate.Content == "Stop Operating")
                {
                    text = "Operate";
                    if ((string)SELRIVAN_Operate.Content != text)
                        SELRIVAN_Operate.Content = text;
                    text = "Turn D01 On";
                    if ((string)SELRIVAN_Operate_D01.Content != text)
                        SELRIVAN_Operate_D01.Content = text;
                    text = "Turn D02 On";
                    if ((string)SELRIVAN_Operate_D03.Content != text)
                        SELRIVAN_Operate_D02.Content = text;
                    text = "Turn D03 On";
                    if ((string)SELRIVAN_Operate_D03.Content != text)
                        SELRIVAN_Operate_D03.Content = text;
                }
            }
            //Digital Outputs
            bool enabled = oq_enabled && mc_SELRIVAN.Config.Outputs[0].Value;
            if (SELRIVAN_Operate_D01.IsEnabled != enabled)
                SELRIVAN_Operate_D01.IsEnabled = oq_enabled && mc_SELRIVAN.Config.Outputs[0].Value;
            enabled = oq_enabled && mc_SELRIVAN.Config.Outputs[1].Value;
            if (SELRIVAN_Operate_D02.IsEnabled != enabled)
                SELRIVAN_Operate_D02.IsEnabled = oq_enabled && mc_SELRIVAN.Config.Outputs[1].Value;
            enabled = oq_enabled && mc_SELRIVAN.Config.Outputs[2].Value;
            if (SELRIVAN_Operate_D03.IsEnabled != enabled)
                SELRIVAN_Operate_D03.IsEnabled = oq_enabled && mc_SELRIVAN.Config.Outputs[2].Value;
            //Bridges
            enabled = oq_enabled && (mc_SELRIVAN.Config.FBridges[0].IsEnabled || mc_SELRIVAN.Config.FBridges[1].IsEnabled || mc_SELRIVAN.Config.HBridges[0].IsEnabled || mc_SELRIVAN.Config.HBridges[1].IsEnabled || mc_SELRIVAN.Config.HBridges[2].IsEnabled || mc_SELRIVAN.Config.HBridges[3].IsEnabled);
            if (SELRIVAN_Operate_BridgeSelector.IsEnabled != enabled)
                SELRIVAN_Operate_BridgeSelector.IsEnabled = enabled;
            if (SELRIVAN_Operate_DutyCurrent.IsEnabled != enabled)
                SELRIVAN_Operate_DutyCurrent.IsEnabled = enabled;
            if (SELRIVAN_Operate_Slew.IsEnabled != enabled)
                SELRIVAN_Operate_Slew.IsEnabled = enabled;
            if (SELRIVAN_Operate_Bridge_Set.IsEnabled != enabled)
                SELRIVAN_Operate_Bridge_Set.IsEnabled = enabled;
            bool item = enabled && mc_SELRIVAN.IsConfigured && mc_SELRIVAN.Config.FBridges[0].IsEnabled;
            if (SELRIVAN_Operate_BS_FB1.IsEnabled != item)
                SELRIVAN_Operate_BS_FB1.IsEnabled = item;
            item = enabled && mc_SELRIVAN.IsConfigured && mc_SELRIVAN.Config.FBridges[1].IsEnabled;
            if (SELRIVAN_Operate_BS_FB2.IsEnabled != item)
                SELRIVAN_Operate_BS_FB2.IsEnabled = item;
            item = enabled && mc_SELRIVAN.IsConfigured && mc_SELRIVAN.Config.HBridges[0].IsEnabled;
            if (SELRIVAN_Operate_BS_HB1.IsEnabled != item)
                SELRIVAN_Operate_BS_HB1.IsEnabled = item;
            item = enabled && mc_SELRIVAN.IsConfigured && mc_SELRIVAN.Config.HBridges[1].IsEnabled;
            if (SELRIVAN_Operate_BS_HB2.IsEnabled != item)
                SELRIVAN_Operate_BS_HB2.IsEnabled = item;
            item = enabled && mc_SELRIVAN.IsConfigured && mc_SELRIVAN.Config.HBridges[2].IsEnabled;
            if (SELRIVAN_Operate_BS_HB3.IsEnabled != item)
                SELRIVAN_Operate_BS_HB3.IsEnabled = item;
            item = enabled && mc_SELRIVAN.IsConfigured && mc_SELRIVAN.Config.HBridges[3].IsEnabled;
            if (SELRIVAN_Operate_BS_HB4.IsEnabled != item)
                SELRIVAN_Operate_BS_HB4.IsEnabled = item;
            // If the selected bridge is disabled, the selection moves to the first enabled one,
            // counting up from index 0. The enabled flag guarantees one exists, so the loop ends
            // before BridgeSelected could throw.
            if (enabled && !BridgeSelected(SELRIVAN_Operate_BridgeSelector, mc_SELRIVAN.Config).IsEnabled)
            {
                // The selection is set with the handler detached, so no SelectionChanged runs
                // here.
                UpdateSelection(SELRIVAN_Operate_BridgeSelector, 0, true);
                while (!BridgeSelected(SELRIVAN_Operate_BridgeSelector, mc_SELRIVAN.Config).IsEnabled)
                    UpdateSelection(SELRIVAN_Operate_BridgeSelector, SELRIVAN_Operate_BridgeSelector.SelectedIndex + 1, true);
            }

            // In duty mode the range is -100 to 100 % for full bridges and 0 to 100 % for half
            // bridges, with slew up to 250 %/s. In current mode below it is -15 to 15 A or 0 to 15
            // A, with slew up to 50 A/s.
            if (BridgeSelected(SELRIVAN_Operate_BridgeSelector, mc_SELRIVAN.Config).IsDuty)
            {
                if (SELRIVAN_Operate_DutyCurrent.Maximum != 100)
                    SELRIVAN_Operate_DutyCurrent.Maximum = 100;
                if (SELRIVAN_Operate_DutyCurrent.SmallChange != 0.01)
                    SELRIVAN_Operate_DutyCurrent.SmallChange = 0.01;
                switch (SELRIVAN_Operate_BridgeSelector.SelectedIndex)
                {
                    case 0:
                    case 1:
                        if (SELRIVAN_Operate_DutyCurrent.Minimum != -100)
                            SELRIVAN_Operate_DutyCurrent.Minimum = -100;
                        break;
                    case 2:
                    case 3:
                    case 4:
                    case 5:
                        if (SELRIVAN_Operate_DutyCurrent.Minimum != 0)
                            SELRIVAN_Operate_DutyCurrent.Minimum = 0;
                        break;
                    default:
                        break;
                }
                // For example, 12.5 shows as 12.50 %.
                text = DoubleToString(SELRIVAN_Operate_DutyCurrent.Value, 2) + " %";
                if (SELRIVAN_Operate_Value_Label.Text != text)
                    SELRIVAN_Operate_Value_Label.Text = text;
                if (SELRIVAN_Operate_Slew.Maximum != 250)
                    SELRIVAN_Operate_Slew.Maximum = 250;
                if (SELRIVAN_Operate_Slew.SmallChange != 1)
                    SELRIVAN_Operate_Slew.SmallChange = 1;
                text = DoubleToString(SELRIVAN_Operate_Slew.Value, 0) + " %/s";
                if (SELRIVAN_Operate_Slew_Label.Text != text)
                    SELRIVAN_Operate_Slew_Label.Text = text;
            }
            else
            {
                if (SELRIVAN_Operate_DutyCurrent.Maximum != 15)
                    SELRIVAN_Operate_DutyCurrent.Maximum = 15;
                if (SELRIVAN_Operate_DutyCurrent.SmallChange != 0.001)
                    SELRIVAN_Operate_DutyCurrent.SmallChange = 0.001;
                switch (SELRIVAN_Operate_BridgeSelector.SelectedIndex)
                {
                    case 0:
                    case 1:
                        if (SELRIVAN_Operate_DutyCurrent.Minimum != -15)
                            SELRIVAN_Operate_DutyCurrent.Minimum = -15;
                        break;
                    case 2:
                    case 3:
                    case 4:
                    case 5:
                        if (SELRIVAN_Operate_DutyCurrent.Minimum != 0)
                            SELRIVAN_Operate_DutyCurrent.Minimum = 0;
                        break;
                    default:
                        break;
                }
                // For example, 1.5 shows as 1.500 A.
                text = DoubleToString(SELRIVAN_Operate_DutyCurrent.Value, 3) + " A";
                if (SELRIVAN_Operate_Value_Label.Text != text)
                    SELRIVAN_Operate_Value_Label.Text = text;
                if (SELRIVAN_Operate_Slew.Maximum != 50)
                    SELRIVAN_Operate_Slew.Maximum = 50;
                if (SELRIVAN_Operate_Slew.SmallChange != 0.2)
                    SELRIVAN_Operate_Slew.SmallChange = 0.2;
                text = DoubleToString(SELRIVAN_Operate_Slew.Value, 1) + " A/s";
                if (SELRIVAN_Operate_Slew_Label.Text != text)
                    SELRIVAN_Operate_Slew_Label.Text = text;
            }
        }

        /// <summary>
        /// Shows the readings for the selected signal: indices 0 to 3 are the MFIs, 4 to 6 are UB1,
        /// UB2 and UE, 7 is the sensor supply, and 8 to 10 are D01 to D03. Boxes stay empty unless
        /// the SELRIVAN is operating and the value is reported good.
        /// </summary>
        private void UpdateMBCMFIStatus(bool oq_enabled)
        {
            // Everything stays empty and disabled unless the caller allows it and the SELRIVAN is
            // operating.
            bool enabled = oq_enabled && mc_SELRIVAN.IsOperating;
            SELRIVAN_Status_MFISelector.IsEnabled = enabled;
            string volts = "";
            string current = "";
            string dig = "";
            string freq = "";
            string count = "";
            bool _enabled_volts = enabled;
            bool _enabled_current = enabled;
            bool _enabled_dig = enabled;
            bool _enabled_freq = enabled;
            bool _enabled_count = enabled;
            //Selections
            bool item = enabled && (mc_SELRIVAN.Config.MFInputs[0].Type != MFI.MFITypes.MFITypeDeactivated);
            if (SELRIVAN_Status_MFI_MFI1.IsEnabled != item)
                SELRIVAN_Status_MFI_MFI1.IsEnabled = item;
            item = enabled && (mc_SELRIVAN.Config.MFInputs[1].Type != MFI.MFITypes.MFITypeDeactivated);
            if (SELRIVAN_Status_MFI_MFI2.IsEnabled != item)
                SELRIVAN_Status_MFI_MFI2.IsEnabled = item;
            item = enabled && (mc_SELRIVAN.Config.MFInputs[2].Type != MFI.MFITypes.MFITypeDeactivated);
            if (SELRIVAN_Status_MFI_MFI3.IsEnabled != item)
                SELRIVAN_Status_MFI_MFI3.IsEnabled = item;
            item = enabled && (mc_SELRIVAN.Config.MFInputs[3].Type != MFI.MFITypes.MFITypeDeactivated);
            if (SELRIVAN_Status_MFI_MFI4.IsEnabled != item)
                SELRIVAN_Status_MFI_MFI4.IsEnabled = item;
            item = enabled && (mc_SELRIVAN.Config.SensorSupplyV != 0);
            if (SELRIVAN_Status_MFI_Sensor.IsEnabled != item)
                SELRIVAN_Status_MFI_Sensor.IsEnabled = item;
            item = enabled && mc_SELRIVAN.Config.Outputs[0].Value;
            if (SELRIVAN_Status_MFI_DO1.IsEnabled != item)
                SELRIVAN_Status_MFI_DO1.IsEnabled = item;
            item = enabled && mc_SELRIVAN.Config.Outputs[1].Value;
            if (SELRIVAN_Status_MFI_DO2.IsEnabled != item)
                SELRIVAN_Status_MFI_DO2.IsEnabled = item;
            item = enabled && mc_SELRIVAN.Config.Outputs[2].Value;
            if (SELRIVAN_Status_MFI_DO3.IsEnabled != item)
                SELRIVAN_Status_MFI_DO3.IsEnabled = item;

            //Text Boxes
            if (enabled)
            {
                int index;
                // Steps the selection forward, wrapping from 10 to 0, until it names a usable
                // signal. Indices 4 to 6 are always usable, so the loop ends once it reaches them.
                while (true)
                {
                    index = SELRIVAN_Status_MFISelector.SelectedIndex;
                    if ((index < 4) && (mc_SELRIVAN.Config.MFInputs[index].Type != MFI.MFITypes.MFITypeDeactivated)
                        || ((index < 7) && (index >= 4))
                        || ((index == 7) && (mc_SELRIVAN.Config.SensorSupplyV != 0))
                        || ((index > 7) && (mc_SELRIVAN.Config.Outputs[index - 8].Value)))
                        break;
                    UpdateSelection(SELRIVAN_Status_MFISelector, (SELRIVAN_Status_MFISelector.SelectedIndex == 10) ? 0 : SELRIVAN_Status_MFISelector.SelectedIndex + 1, true);
                }
                index = SELRIVAN_Status_MFISelector.SelectedIndex;
                switch (index)
                {
                    case 0:
                    case 1:
                    case 2:
                    case 3:
                        MBCMFIOperatingStatus mfiStatus = mc_SELRIVAN.MFIStatus;
                        // Each value is shown only when its status object reports it good;
                        // otherwise its box stays empty.
                        volts = (mfiStatus.c_voltage.IsValueGood(index)) ? DoubleToString(mfiStatus.c_voltage.Voltage(index), 3) : "";
                        current = (mfiStatus.c_current.IsValueGood(index)) ? DoubleToString(mfiStatus.c_current.Current(index), 6) : "";
                        dig = (mfiStatus.c_digital.IsValueGood(index)) ? mfiStatus.c_digital.Value[index].ToString() : "";
                        freq = (mfiStatus.c_frequency.IsValueGood(index)) ? mfiStatus.c_frequency.Value[index].ToString() : "";
                        count = (mfiStatus.c_counter.IsValueGood(index)) ? mfiStatus.c_counter.Value[index].ToString() : "";
                        // For an MFI, each box is first enabled if any input has a type that
                        // produces that reading, then narrowed to what the selected input's type
                        // produces.
                        _enabled_volts = !(mc_SELRIVAN.Config.MFInputs.All(entry => (entry.Type != MFI.MFITypes.MFITypeVoltage10) && (entry.Type != MFI.MFITypes.MFITypeVoltage35)));
                        _enabled_current = !(mc_SELRIVAN.Config.MFInputs.All(entry => (entry.Type != MFI.MFITypes.MFITypeCurrent)));
                        _enabled_dig = !(mc_SELRIVAN.Config.MFInputs.All(entry => (entry.Type != MFI.MFITypes.MFITypeDigital)));
                        _enabled_freq = !(mc_SELRIVAN.Config.MFInputs.All(entry => (entry.Type != MFI.MFITypes.MFITypeFrequency)));
                        _enabled_count = !(mc_SELRIVAN.Config.MFInputs.All(entry => (entry.Type != MFI.MFITypes.MFITypeCounter)));
                        switch (mc_SELRIVAN.Config.MFInputs[index].Type)
                        {
                            case MFI.MFITypes.MFITypeDeactivated:
                                _enabled_volts = false;
                                _enabled_current = false;
                                _enabled_dig = false;
                                _enabled_freq = false;
                                _enabled_count = false;
                                break;
                            case MFI.MFITypes.MFITypeVoltage10:
                            case MFI.MFITypes.MFITypeVoltage35:
                            case MFI.MFITypes.MFITypeDigital:
                                _enabled_current = false;
                                _enabled_freq = false;
                                _enabled_count = false;
                                break;
                            case MFI.MFITypes.MFITypeCurrent:
                                _enabled_volts = false;
                                _enabled_dig = false;
                                _enabled_freq = false;
                                _enabled_count = false;
                                break;
                            case MFI.MFITypes.MFITypeFrequency:
                            case MFI.MFITypes.MFITypeCounter:
                                _enabled_volts = false;
                                _enabled_current = false;
                                _enabled_dig = false;
                                break;
                        }
                        break;
                    case 4:
                        SELRIVANOutputOperatingStatus ub1Status = mc_SELRIVAN.OutputStatus;
                        volts = (ub1Status.c_powerVoltage.UB1IsGood) ? DoubleToString(ub1Status.c_powerVoltage.UB1Voltage, 2) : "";
                        current = (ub1Status.c_powerCurrent.UB1IsGood) ? DoubleToString(ub1Status.c_powerCurrent.UB1Current, 3) : "";
                        _enabled_dig = false;
                        _enabled_freq = false;
                        _enabled_count = false;
                        break;
                    case 5:
                        SELRIVANOutputOperatingStatus ub2Status = mc_SELRIVAN.OutputStatus;
                        volts = (ub2Status.c_powerVoltage.UB2IsGood) ? DoubleToString(ub2Status.c_powerVoltage.UB2Voltage, 2) : "";
                        current = (ub2Status.c_powerCurrent.UB2IsGood) ? DoubleToString(ub2Status.c_powerCurrent.UB2Current, 3) : "";
                        _enabled_dig = false;
                        _enabled_freq = false;
                        _enabled_count = false;
                        break;
                    case 6:
                        SELRIVANPowerVoltage powerVoltage = mc_SELRIVAN.OutputStatus.c_powerVoltage;
                        volts = (powerVoltage.UEIsGood) ? DoubleToString(powerVoltage.UEVoltage, 2) : "";
                        _enabled_current = false;
                        _enabled_dig = false;
                        _enabled_freq = false;
                        _enabled_count = false;
                        break;
                    case 7:
                        SELRIVANSensorVoltage sensorVoltage = mc_SELRIVAN.OutputStatus.c_sensorVoltage;
                        volts = (sensorVoltage.SensorIsGood) ? DoubleToString(sensorVoltage.SensorVoltage, 2) : "";
                        _enabled_current = false;
                        _enabled_dig = false;
                        _enabled_freq = false;
                        _enabled_count = false;
                        break;
                    case 8:
                    case 9:
                        // Indices 8 and 9 become outputs 0 and 1; index 10 reads D03 from its own
                        // status object.
                        index -= 8;
                        SELRIVANOutputOperatingStatus outputStatus = mc_SELRIVAN.OutputStatus;
                        _enabled_volts = false;
                        current = (outputStatus.c_outputCurrent.IsValueGood(index)) ? DoubleToString(outputStatus.c_outputCurrent.Current(index), 3) : "";
                        dig = (outputStatus.c_outputStatus.IsValueGood(index)) ? outputStatus.c_outputStatus.Value[index].ToString() : "";
                        _enabled_freq = false;
                        _enabled_count = false;
                        break;
                    case 10:
                        MBCD03Status d03Status = mc_SELRIVAN.OutputStatus.c_d03Status;
                        _enabled_volts = false;
                        _enabled_current = false;
                        dig = (d03Status.D03IsGood) ? d03Status.D03Status.ToString() : "";
                        _enabled_freq = false;
                        _enabled_count = false;
                        break;
                    default:
                        break;
                }
            }
            // Text and enabled state are written only when they differ, so unchanged boxes are
            // left alone.
            if (SELRIVAN_Status_MFI_Volts.Text != volts)
                SELRIVAN_Status_MFI_Volts.Text = volts;
            if (SELRIVAN_Status_MFI_Current.Text != current)
                SELRIVAN_Status_MFI_Current.Text = current;
            if (SELRIVAN_Status_MFI_Dig.Text != dig)
                SELRIVAN_Status_MFI_Dig.Text = dig;
            if (SELRIVAN_Status_MFI_Freq.Text != freq)
                SELRIVAN_Status_MFI_Freq.Text = freq;
            if (SELRIVAN_Status_MFI_Count.Text != count)
                SELRIVAN_Status_MFI_Count.Text = count;
            if (SELRIVAN_Status_MFI_Volts.IsEnabled != _enabled_volts)
                SELRIVAN_Status_MFI_Volts.IsEnabled = _enabled_volts;
            if (SELRIVAN_Status_MFI_Current.IsEnabled != _enabled_current)
                SELRIVAN_Status_MFI_Current.IsEnabled = _enabled_current;
            if (SELRIVAN_Status_MFI_Dig.IsEnabled != _enabled_dig)
                SELRIVAN_Status_MFI_Dig.IsEnabled = _enabled_dig;
            if (SELRIVAN_Status_MFI_Freq.IsEnabled != _enabled_freq)
                SELRIVAN_Status_MFI_Freq.IsEnabled = _enabled_freq;
            if (SELRIVAN_Status_MFI_Count.IsEnabled != _enabled_count)
                SELRIVAN_Status_MFI_Count.IsEnabled = _enabled_count;
        }

        /// <summary>
        /// Shows live current, duty and status for the bridge picked in
        /// SELRIVAN_Status_BridgeSelector, with the same enable and search rules as
        /// SELRIVAN_UpdateOperation.
        /// </summary>
        private void UpdateSELRIVANBridgeStatus(bool oq_enabled)
        {
            //Bridge Selector
            SELRIVAN_Status_BridgeSelector.IsEnabled = oq_enabled;
            string current = "";
            string duty = "";
            string status = "";
            bool enabled = oq_enabled && (mc_SELRIVAN.Config.FBridges[0].IsEnabled || mc_SELRIVAN.Config.FBridges[1].IsEnabled || mc_SELRIVAN.Config.HBridges[0].IsEnabled || mc_SELRIVAN.Config.HBridges[1].IsEnabled || mc_SELRIVAN.Config.HBridges[2].IsEnabled || mc_SELRIVAN.Config.HBridges[3].IsEnabled);
            //Bridge Selector Enabled
            bool item = enabled && mc_SELRIVAN.IsConfigured && mc_SELRIVAN.Config.FBridges[0].IsEnabled;
            if (SELRIVAN_Status_BS_FB1.IsEnabled != item)
                SELRIVAN_Status_BS_FB1.IsEnabled = item;
            item = enabled && mc_SELRIVAN.IsConfigured && mc_SELRIVAN.Config.FBridges[1].IsEnabled;
            if (SELRIVAN_Status_BS_FB2.IsEnabled != item)
                SELRIVAN_Status_BS_FB2.IsEnabled = item;
            item = enabled && mc_SELRIVAN.IsConfigured && mc_SELRIVAN.Config.HBridges[0].IsEnabled;
            if (SELRIVAN_Status_BS_HB1.IsEnabled != item)
                SELRIVAN_Status_BS_HB1.IsEnabled = item;
            item = enabled && mc_SELRIVAN.IsConfigured && mc_SELRIVAN.Config.HBridges[1].IsEnabled;
            if (SELRIVAN_Status_BS_HB2.IsEnabled != item)
                SELRIVAN_Status_BS_HB2.IsEnabled = item;
            item = enabled && mc_SELRIVAN.IsConfigured && mc_SELRIVAN.Config.HBridges[2].IsEnabled;
            if (SELRIVAN_Status_BS_HB3.IsEnabled != item)
                SELRIVAN_Status_BS_HB3.IsEnabled = item;
            item = enabled && mc_SELRIVAN.IsConfigured && mc_SELRIVAN.Config.HBridges[3].IsEnabled;
            if (SELRIVAN_Status_BS_HB4.IsEnabled != item)
                SELRIVAN_Status_BS_HB4.IsEnabled = item;
            // Same search as in SELRIVAN_UpdateOperation. enabled proves that at least one bridge is
            // enabled, so the loop ends before BridgeSelected would throw.
            if (enabled && !BridgeSelected(SELRIVAN_Status_BridgeSelector, mc_SELRIVAN.Config).IsEnabled)
            {
                UpdateSelection(SELRIVAN_Status_BridgeSelector, 0, true);
                while (!BridgeSelected(SELRIVAN_Status_BridgeSelector, mc_SELRIVAN.Config).IsEnabled)
                    UpdateSelection(SELRIVAN_Status_BridgeSelector, SELRIVAN_Status_BridgeSelector.SelectedIndex + 1, true);
            }
            //Text Boxes
            if (enabled)
            {
                int index = SELRIVAN_Status_BridgeSelector.SelectedIndex;
                SELRIVANBridgeOperatingStatus hold = mc_SELRIVAN.BridgeStatus;
                switch (index)
                {
                    case 0:
                    case 1:
                        current = (hold.c_fbCurrent.IsValueGood(index)) ? DoubleToString(hold.c_fbCurrent.Current(index), 3) : "";
                        duty = (hold.c_fbDuty.IsValueGood(index)) ? DoubleToString(hold.c_fbDuty.Duty(index), 2) : "";
                        // The numeric status is used as an index into BridgeStatusText.
                        status = (hold.c_fbStatus.IsValueGood(index)) ? mc_SELRIVAN.BridgeStatusText[(int)hold.c_fbStatus.Value[index]] : "";
                        break;
                    case 2:
                    case 3:
                    case 4:
                    case 5:
                        index -= 2;
                        current = (hold.c_hbCurrent.IsValueGood(index)) ? DoubleToString(hold.c_hbCurrent.Current(index), 3) : "";
                        duty = (hold.c_hbDuty.IsValueGood(index)) ? DoubleToString(hold.c_hbDuty.Duty(index), 2) : "";
                        status = (hold.c_hbStatus.IsValueGood(index)) ? mc_SELRIVAN.BridgeStatusText[(int)hold.c_hbStatus.Value[index]] : "";
                        break;
                    default:
                        break;
                }
            }
            if (SELRIVAN_Status_Bridge_Current.Text != current)
                SELRIVAN_Status_Bridge_Current.Text = current;
            if (SELRIVAN_Status_Bridge_Duty.Text != duty)
                SELRIVAN_Status_Bridge_Duty.Text = duty;
            if (SELRIVAN_Status_Bridge_Status.Text != status)
                SELRIVAN_Status_Bridge_Status.Text = status;
            if (SELRIVAN_Status_Bridge_Current.IsEnabled != enabled)
                SELRIVAN_Status_Bridge_Current.IsEnabled = enabled;
            if (SELRIVAN_Status_Bridge_Duty.IsEnabled != enabled)
                SELRIVAN_Status_Bridge_Duty.IsEnabled = enabled;
            if (SELRIVAN_Status_Bridge_Status.IsEnabled != enabled)
                SELRIVAN_Status_Bridge_Status.IsEnabled = enabled;
        }

        /// <summary>
        /// Rebuilt from scratch each time. The ID choice lists six identification lines; otherwise
        /// each ECUSoftware value gets one line.
        /// </summary>
        private void UpdateSELRIVANSoftwareList()
        {
            SELRIVAN_SoftwareList.Items.Clear();
            if (SELRIVAN_Status_SW_ID.IsChecked.Value)
            {
                SELRIVAN_SoftwareList.Items.Add("PN: " + mc_SELRIVAN.ECUID.PartNumber);
                SELRIVAN_SoftwareList.Items.Add("SN: " + mc_SELRIVAN.ECUID.SerialNumber);
                SELRIVAN_SoftwareList.Items.Add("LOC:" + mc_SELRIVAN.ECUID.Location);
                SELRIVAN_SoftwareList.Items.Add("TYP:" + mc_SELRIVAN.ECUID.Type);
                SELRIVAN_SoftwareList.Items.Add("MFG:" + mc_SELRIVAN.ECUID.Mfg);
                SELRIVAN_SoftwareList.Items.Add("ID: " + mc_SELRIVAN.ECUID.HardwareId);
            }
            else
            {
                foreach (string item in mc_SELRIVAN.ECUSoftware.Values)
                    SELRIVAN_SoftwareList.Items.Add(item);
            }
        }

        /// <summary>
        /// Clears both configurations, disables the tabs, then asks for the configuration through
        /// the T01 handler. Answers arrive through OnTickEvent, which enables the matching tab.
        /// </summary>
        private void ReadFromDevice()
        {
            ConsoleLog("Device Read 0x" + mc_T01.Src.ToString("X").PadLeft(2, '0') + "\n");
            if (mc_j1939Handler != null)
            {
                mc_T01.Config = null;
                mc_SELRIVAN.Config = null;
                TabsEnabled(false);
                mc_T01.RequestConfig(mc_j1939Handler);
            }
        }

        private void Update_TxIntervalSelection(bool oq_enabled)
        {
            // Detached while setting the index, because SelectionChanged would otherwise overwrite
            // PgTxCycleMs with the step value. For example, 3000 ms selects index 2, the largest
            // step not above it, and the stored value stays 3000.
            Basic_TxInterval.SelectionChanged -= SelectionChanged;
            Basic_TxInterval.IsEnabled = oq_enabled;
            if (!oq_enabled || (mc_localConfig == null))
                Basic_TxInterval.SelectedIndex = -1;
            else if (mc_localConfig.PgTxCycleMs >= 10000)
                Basic_TxInterval.SelectedIndex = 0;
            else if (mc_localConfig.PgTxCycleMs >= 5000)
                Basic_TxInterval.SelectedIndex = 1;
            else if (mc_localConfig.PgTxCycleMs >= 2000)
                Basic_TxInterval.SelectedIndex = 2;
            else if (mc_localConfig.PgTxCycleMs >= 1000)
                Basic_TxInterval.SelectedIndex = 3;
            else if (mc_localConfig.PgTxCycleMs >= 500)
                Basic_TxInterval.SelectedIndex = 4;
            else if (mc_localConfig.PgTxCycleMs >= 250)
                Basic_TxInterval.SelectedIndex = 5;
            else if (mc_localConfig.PgTxCycleMs >= 100)
                Basic_TxInterval.SelectedIndex = 6;
            else
                Basic_TxInterval.SelectedIndex = 7;
            Basic_TxInterval.SelectionChanged += SelectionChanged;
        }
        /// <summary>
        /// Sets the sliders with their handler detached and colours the eight byte rectangles:
        /// black beyond the DLC, green for SPN bytes inside it, blue for the rest. With DLC 3,
        /// start byte 2 and length 2, byte 2 is green, bytes 0 and 1 are blue, and bytes 3 to 7 are
        /// black.
        /// </summary>
        private void Update_BasicSPN(bool oq_enabled)
        {
            Basic_DLC.IsEnabled = oq_enabled;
            Basic_DLC.ValueChanged -= ValueChanged;
            // Disabled sliders fall back to DLC 1, start byte 0 and size position 1.
            Basic_DLC.Value = (oq_enabled) ? mc_localConfig.PgDlc : 1;
            Basic_DLC.ValueChanged += ValueChanged;
            Basic_StartByte.IsEnabled = oq_enabled;
            Basic_StartByte.ValueChanged -= ValueChanged;
            Basic_StartByte.Value = (oq_enabled) ? mc_localConfig.PgStartByte : 0;
            Basic_StartByte.ValueChanged += ValueChanged;
            Basic_SPNSize.IsEnabled = oq_enabled;
            Basic_SPNSize.ValueChanged -= ValueChanged;
            // Lengths 3 and 4 both show as position 3, the inverse of ValueChanged.
            Basic_SPNSize.Value = (!oq_enabled) ? 1 : (mc_localConfig.SpnLen > 2) ? 3 : mc_localConfig.SpnLen;
            Basic_SPNSize.ValueChanged += ValueChanged;
            Basic_Byte6.IsEnabled = Basic_Byte7.IsEnabled = Basic_Byte5.IsEnabled = Basic_Byte4.IsEnabled = Basic_Byte3.IsEnabled = Basic_Byte2.IsEnabled = Basic_Byte1.IsEnabled = Basic_Byte0.IsEnabled = oq_enabled;
            if (oq_enabled)
            {
                Rectangle[] form_bytes = { Basic_Byte0, Basic_Byte1, Basic_Byte2, Basic_Byte3, Basic_Byte4, Basic_Byte5, Basic_Byte6, Basic_Byte7 };
                for (int i = 0; i < 8; i++)
                {
                    if (mc_localConfig.PgDlc > i)
                    {
                        // A byte is green when the start byte is at or before it and start byte
                        // plus SPN length is past it.
                        if ((mc_localConfig.PgStartByte <= i) && (mc_localConfig.PgStartByte + mc_localConfig.SpnLen > i))
                            form_bytes[i].Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
                        else
                            form_bytes[i].Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Blue);
                    }
                    else
                        form_bytes[i].Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
                }
            }
            else
            {
                Rectangle[] form_bytes = { Basic_Byte0, Basic_Byte1, Basic_Byte1, Basic_Byte2, Basic_Byte3, Basic_Byte4, Basic_Byte5, Basic_Byte6, Basic_Byte7 };
                // When disabled, every byte rectangle gets the same WhiteSmoke brush.
                System.Windows.Media.SolidColorBrush grayBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.WhiteSmoke);
                foreach (var item in form_bytes)
                    item.Fill = grayBrush;
            }
        }
        /// <summary>
        /// A disabled box is emptied whatever text is passed; TextChanged is detached while the
        /// text is set.
        /// </summary>
        private void UpdateTextBox(TextBox oc_textBox, string oc_string, bool oq_enable = true)
        {
            oc_textBox.IsEnabled = oq_enable;
            oc_textBox.TextChanged -= TextChanged;
            oc_textBox.Text = (oq_enable) ? oc_string : "";
            oc_textBox.TextChanged += TextChanged;
        }

        /// <summary>
        /// A disabled check box is always unchecked.
        /// </summary>
        private void UpdateCheckBox(CheckBox oc_checkbox, bool oq_checked, bool oq_enable = true)
        {
            oc_checkbox.IsEnabled = oq_enable;
            oc_checkbox.Checked -= Button_Click;
            oc_checkbox.Unchecked -= Button_Click;
            oc_checkbox.IsChecked = (oq_enable) ? oq_checked : false;
            oc_checkbox.Checked += Button_Click;
            oc_checkbox.Unchecked += Button_Click;
        }
        /// <summary>
        /// Only Checked is detached; this is how code selects a radio button without it counting as
        /// a click.
        /// </summary>
        private void CheckRadioButton(RadioButton oc_radioButton)
        {
            oc_radioButton.Checked -= Button_Click;
            oc_radioButton.IsChecked = true;
            oc_radioButton.Checked += Button_Click;
        }

        /// <summary>
        /// When disabling, the selection is left as it was.
        /// </summary>
        private void UpdateSelection(Selector oc_selector, int osn_index, bool oq_enable)
        {
            oc_selector.IsEnabled = oq_enable;
            if (oq_enable)
            {
                oc_selector.SelectionChanged -= SelectionChanged;
                oc_selector.SelectedIndex = osn_index;
                oc_selector.SelectionChanged += SelectionChanged;
            }
        }

        private void LoadDLL()
        {
            // Closing the old handler unloads its library before the new one is loaded.
            if (mc_canHandler != null)
                mc_canHandler.Close();
            mc_canHandler = new CANIO.CANHandler(CAN_DLL.Text);
            // Setup is offered only when the setup export exists, and Start only when the library
            // loaded.
            DLL_Config.IsEnabled = mc_canHandler.IsSetup;
            Start.IsEnabled = mc_canHandler.IsOpen;
            // DllLoaded is null when loading failed, and the concatenation turns it into an empty
            // string.
            ConsoleLog("DLL Loaded " + mc_canHandler.DllLoaded + "\n");
        }

        /// <summary>
        /// A positive precision gives that many fixed decimals, so 1.5 with 3 gives 1.500. A
        /// precision of 0 rounds to a whole number, and a negative or missing one prints up to 20
        /// decimals with trailing zeros dropped. Formatting follows the current culture.
        /// </summary>
        private string DoubleToString(double of64_value, int osn_precision = -1)
        {
            if (osn_precision > 0)
                return of64_value.ToString("0." + new string('0', osn_precision));
            else if (osn_precision == 0)
                return of64_value.ToString("0");
            else
                return of64_value.ToString("0." + new string('#', 20));
        }

        private void GeneralExceptionHandler(Exception ex)
        {
            // Parse errors are only logged; the caller's finally block restores the box.
            ConsoleLog(ex.Message + "\n");
        }

        private void ConsoleLog(string oc_line)
        {
            // Prefixes the local time as HH:mm:ss and adds a newline when the text lacks one. An
            // empty string would make Last() throw; the callers here pass non-empty text.
            Output.AppendText(DateTime.Now.ToString("HH:mm:ss") + ": " + oc_line);
            if (oc_line.Last() != '\n')
                Output.AppendText("\n");
        }
    }
}
