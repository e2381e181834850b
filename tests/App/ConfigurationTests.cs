/*
 * Drives the app's Configuration screen against a simulated Hemisphere receiver. Each test edits
 * page parameters, saves, and then checks the simulator's Settings, the commands it received and
 * the notifications the app sent. WithScreen owns the lifecycle: it subscribes to NotificationHub,
 * starts the app on a serial port wired to the simulator, connects COM5, and waits until every
 * page is read and enabled. It then runs the body, and always unsubscribes and disposes the
 * simulator. Open, Save and SaveAndGetPageCommands each wait until the screen stops being busy, so
 * results can be read right after them. Two tests use ConfigurationContainer and a pick list
 * directly, without the app.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Geode.Core;
using Geode.Core.IoC;
using Geode.Core.Model;
using Geode.Core.ViewModel;
using Geode.WPF;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Nmea;
using GARRINIX.Ntrip;
using HemisphereSimulator;
using LorroMex;
using Mvvm.Core.Notification;
using NtripCaster;
using Xunit;
using static Tests.Garrinix.ReceiverTests;

namespace Tests.App
{
    /// <summary>
    /// The Configuration screen with the simulated receiver connected as the app connects it.
    /// </summary>
    public class ConfigurationTests
    {
        // Page keys as HemisphereReceiver registers them.
        // A subscription without ATLAS: the receiver then leaves its ATLAS limit alone, and sends
        // none of its own commands to it while a save is watched.
        private const string NoAtlas = "12/31/2099,18,0,20";

        /// <summary>
        /// Open matches these against Configuration.Key; keys 6 and 11 are not used by these tests.
        /// </summary>
        private const int Sentences = 1, UpdateRate = 2, Baud = 3, MaskAngle = 4, Mode = 5, Reset = 7, Sbas = 8, Talker = 9, Precision = 10,
            Subscriptions = 12, ApplyCode = 13, Corrections = 14;

        /// <summary>
        /// Runs the body with the receiver connected and the screen made, and the notifications sent
        /// meanwhile collected; the app's files are kept in root, a new folder unless given.
        /// </summary>
        private static void WithScreen(SimulatedHemisphereReceiver sim, Action<ConfigurationViewModel, List<NotificationRequest>, MainModule> body, string root = null)
        {
            // Catches notifications raised while the app starts and the pages are read as well as
            // those from the body, so tests clear the list when only later ones matter.
            var notifications = new List<NotificationRequest>();
            EventHandler<NotificationRequest> onNotification = (_, n) => notifications.Add(n);
            NotificationHub.NotificationSent += onNotification;
            try
            {
                // A null root gives each call a fresh temporary folder. Passing the same root to
                // two calls lets the second app start find the files the first one saved, as the
                // NTRIP restart test does.
                using (var module = AppTests.Start(new AppTests.Platform(root ?? Directory.CreateTempSubdirectory("geode-config-").FullName, new AppTests.SimulatorPort(sim))))
                {
                    // COM5 is the port name the app opens; the simulator answers on it through
                    // SimulatorPort.
                    module.Get<IDeviceManager>().OpenConnection(new SerialConnectedDevice("COM5", null, null, new DebugLogger()));
                    // The receiver's correction-source poll goes out whenever it is due; it is turned
                    // off, as the reset and the firmware update turn it off, so that what a save
                    // sends is the screen's own.
                    ((HemisphereReceiver)module.Get<IGnssReceiverHost>().Current).PollCorrectionSource = false;
                    // The screen is resolved through the non-generic Get and cast, so it is the
                    // instance the module builds.
                    var screen = (ConfigurationViewModel)module.Get(typeof(ConfigurationViewModel));
                    // Listing the pages reads them all; the firmware page goes on reading, disabled,
                    // after that.
                    WaitUntil(() => !screen.IsBusy && screen.Pages.All(p => p.Configuration.IsEnabled));
                    // The body runs inside the using block, so the module and its connection are
                    // still alive; they are disposed only after the body returns or throws.
                    body(screen, notifications, module);
                }
            }
            finally
            {
                // NotificationHub is static, so leaving the handler attached after a failure would
                // keep adding later tests' notifications to this dead list.
                NotificationHub.NotificationSent -= onNotification;
                // The simulator is disposed even when the start or the body throws, so callers
                // must not use it after WithScreen returns.
                sim.Dispose();
            }
        }

        /// <summary>
        /// First throws if no page has the key. Selecting a page makes the screen read it, and
        /// waiting until it is idle ensures the page's values come from the receiver.
        /// </summary>
        private static ConfigurationPageViewModel Open(ConfigurationViewModel screen, int key)
        {
            var page = screen.Pages.First(p => p.Configuration.Key == key);
            screen.SelectedPage = page;
            WaitUntil(() => !screen.IsBusy);
            return page;
        }

        /// <summary>
        /// SaveCommand takes no parameter. Waiting until the screen is idle covers the commands
        /// sent and the pages read again afterwards.
        /// </summary>
        private static void Save(ConfigurationViewModel screen)
        {
            screen.SaveCommand.Execute(null);
            WaitUntil(() => !screen.IsBusy);
        }

        /// <summary>
        /// Saves, and gives what the pages sent meanwhile: the commands the receiver got, but for
        /// its own subscription query, which may go out at any time, and a $JSAVE after it.
        /// </summary>
        private static List<string> SaveAndGetPageCommands(ConfigurationViewModel screen, SimulatedHemisphereReceiver sim)
        {
            // The count is taken under the lock the simulator's list is guarded by. For example,
            // with 40 commands before and a save that adds a page command, $JK,SHOW and $JSAVE,
            // only the page command is returned.
            int before;
            lock (sim.CommandsReceived) before = sim.CommandsReceived.Count;
            Save(screen);
            // Except also drops duplicates, since LINQ's Except yields distinct elements, so a
            // command sent twice appears once.
            lock (sim.CommandsReceived) return sim.CommandsReceived.Skip(before).Except(new[] { "$JK,SHOW", "$JSAVE" }).ToList();
        }

        /// <summary>
        /// First throws if the page has no parameter of type T, and takes the first one when there
        /// are several.
        /// </summary>
        private static T Parameter<T>(ConfigurationPageViewModel page) => page.Configuration.Parameters.OfType<T>().First();

        /// <summary>
        /// Null when the pick list has nothing selected.
        /// </summary>
        private static object Selected(ConfigurationPageViewModel page) => Parameter<PickListConfigurationParameter>(page).SelectedItem?.Item;

        private static void Select(ConfigurationPageViewModel page, object item)
        {
            var pickList = Parameter<PickListConfigurationParameter>(page);
            // Items are compared with Equals, so a boxed enum value matches its item. First throws
            // if the item is not offered.
            pickList.SelectedItem = pickList.AvailableItems.First(i => i.Item.Equals(item));
        }

        /// <summary>
        /// Joins the enum names with commas and upper-cases them, giving the same text the
        /// simulator keeps for JSIGNAL,INCLUDE.
        /// </summary>
        private static string Signals(IEnumerable<JSignalCommand.JSignals> signals) => string.Join(",", signals).ToUpperInvariant();

        private static int Saves(SimulatedHemisphereReceiver sim)
        {
            // Counts over the whole command history, so the result is cumulative: the baud test
            // expects 1 after one save and 2 after the next.
            lock (sim.CommandsReceived) return sim.CommandsReceived.Count(c => c == "$JSAVE");
        }

        [Fact]
        public void Screen_ReadsThePagesFromTheReceiver_AndSavesTheChangedOnesToIt()
        {
            // Every setting is seeded before WithScreen connects, so the pages read these values
            // instead of the simulator's defaults.
            var sim = new SimulatedHemisphereReceiver { Subscription = NoAtlas };
            sim.Settings["JSIGNAL,INCLUDE"] = Signals(JSignalConfigurations.Gns3mGpsSignals);
            sim.Settings["JASC,GNVTG"] = "0";
            sim.Settings["JNMEA,PRECISION"] = "6";
            sim.Settings["JMASK"] = "12";
            sim.Settings["JDIFFX,INCLUDE"] = "SBAS";
            sim.Settings["JWAASPRN"] = "136,123,126";
            sim.Settings["JMODE,SURETRACK"] = "YES";
            WithScreen(sim, (screen, _, _) =>
            {
                var talker = Open(screen, Talker);
                Assert.Equal(NmeaTalker.Gp, Selected(talker));
                var sentences = Open(screen, Sentences);
                Assert.Equal(new[] { HemisphereNmeaSentences.Gga, HemisphereNmeaSentences.Gsa, HemisphereNmeaSentences.Gsv, HemisphereNmeaSentences.Rmc },
                    sentences.Configuration.Parameters.OfType<HemisphereNmeaSentenceParameter>().Where(p => p.IsChecked).Select(p => p.Message));
                var updateRate = Open(screen, UpdateRate);
                Assert.Equal(ReceiverUpdateRates.Five, Selected(updateRate));
                var precision = Open(screen, Precision);
                Assert.Equal(6, Parameter<NumericConfigurationParameter>(precision).Value);
                var mask = Open(screen, MaskAngle);
                Assert.Equal(12, Parameter<NumericConfigurationParameter>(mask).Value);
                var corrections = Open(screen, Corrections);
                Assert.Equal(CorrectionOption.SBAS, Selected(corrections));
                // Reading the corrections page must not send a command exactly equal to $JDIFFX;
                // the check compares whole command strings.
                lock (sim.CommandsReceived) Assert.DoesNotContain("$JDIFFX", sim.CommandsReceived);
                var sbas = Open(screen, Sbas);
                // The PRN list seeded above is shown as EGNOS.
                Assert.Equal(SBAS.EGNOS, Selected(sbas));
                var mode = Open(screen, Mode);
                Assert.Equal(new[] { JMode.SureTrack }, mode.Configuration.Parameters.OfType<JModeParameter>().Where(p => p.IsChecked).Select(p => p.Value));
                var applyCode = Open(screen, ApplyCode);

                // All pages are edited before a single Save. That one save sends every changed
                // page and is expected to produce exactly one $JSAVE.
                Select(talker, NmeaTalker.Gn);
                sentences.Configuration.Parameters.OfType<HemisphereNmeaSentenceParameter>().First(p => p.Message == HemisphereNmeaSentences.Zda).IsChecked = true;
                sentences.Configuration.Parameters.OfType<HemisphereNmeaSentenceParameter>().First(p => p.Message == HemisphereNmeaSentences.Gsv).IsChecked = false;
                Select(updateRate, ReceiverUpdateRates.Two);
                Parameter<NumericConfigurationParameter>(precision).Value = 7;
                Parameter<NumericConfigurationParameter>(mask).Value = 20;
                Select(corrections, CorrectionOption.NTRIP);
                Select(sbas, SBAS.WAAS);
                mode.Configuration.Parameters.OfType<JModeParameter>().First(p => p.Value == JMode.SureTrack).IsChecked = false;
                mode.Configuration.Parameters.OfType<JModeParameter>().First(p => p.Value == JMode.Tunnel).IsChecked = true;
                // A code unlocks what its first 12 characters say in the simulator: expiry, features, rate.
                Parameter<StringConfigurationParameter>(applyCode).Value = "06302031" + "08" + "10" + new string('7', 44);
                // The apply code is applied in the same save as the other pages.
                Save(screen);

                // Switching the talker to GN changes the signal set from the GPS-only one to the
                // combined one.
                Assert.Equal(Signals(JSignalConfigurations.Gns3mCombinedSignals), sim.Settings["JSIGNAL,INCLUDE"]);
                // Sentences turned on, or kept on, carry the GN talker and the value 2 picked for
                // the update rate; GSV is turned off under its GP name.
                Assert.Equal("2", sim.Settings["JASC,GNZDA"]);
                Assert.Equal("0", sim.Settings["JASC,GPGSV"]);
                Assert.Equal("2", sim.Settings["JASC,GNGGA"]);
                Assert.Equal("7", sim.Settings["JNMEA,PRECISION"]);
                Assert.Equal("20", sim.Settings["JMASK"]);
                // Picking NTRIP puts these three correction formats in JDIFFX,INCLUDE, replacing
                // SBAS.
                Assert.Equal("RTCM3,CMR,ROX", sim.Settings["JDIFFX,INCLUDE"]);
                Assert.Equal("131,135,133", sim.Settings["JWAASPRN"]);
                Assert.Equal("NO", sim.Settings["JMODE,SURETRACK"]);
                Assert.Equal("YES", sim.Settings["JMODE,TUNNEL"]);
                Assert.Equal(1, Saves(sim));

                // The saved pages, and the subscriptions the code changed, are read again.
                Assert.False(sentences.Configuration.Parameters.OfType<HemisphereNmeaSentenceParameter>().First(p => p.Message == HemisphereNmeaSentences.Gsv).IsChecked);
                // Read from the page again after the save, so the value reflects what the receiver
                // now reports.
                Assert.Equal(CorrectionOption.NTRIP, Selected(corrections));
                Assert.Equal(SubscriptionFeatures.MultiConstellation.ToFriendlyString(),
                    screen.Pages.First(p => p.Configuration.Key == Subscriptions).Configuration.Parameters.OfType<DisplayTextConfigurationParameter>().First().DisplayText);
                // The code field is emptied once the code is applied.
                Assert.Empty(Parameter<StringConfigurationParameter>(applyCode).Value);

                // Nothing changed since: no page sends anything.
                Assert.Empty(SaveAndGetPageCommands(screen, sim));
            });
        }

        [Fact]
        public void Reset_LeavesTheGsvSentencesOff_AndTheMaskAngleAtFive()
        {
            // The mask is seeded to 12 so that reading 5 afterwards shows the reset changed it.
            var sim = new SimulatedHemisphereReceiver();
            sim.Settings["JMASK"] = "12";
            WithScreen(sim, (screen, notifications, _) =>
            {
                var reset = Open(screen, Reset);
                // Cleared so that the reset's confirmation is the only notification.
                notifications.Clear();

                // The button asks first; its first choice is the soft reset.
                screen.ButtonCommand.Execute(Parameter<ButtonConfigurationParameter>(reset));
                // The confirmation offers three actions.
                Assert.Equal(3, Assert.Single(notifications).Actions.Count);
                notifications[0].Actions[0].Action();
                // The screen is busy while the reset runs.
                WaitUntil(() => !screen.IsBusy);

                // The reset saves at least once; the exact number is not fixed.
                Assert.True(Saves(sim) > 0);
                // The reset also sets JAGE to 2700.
                Assert.Equal("2700", sim.Settings["JAGE"]);
                Assert.Equal("5", sim.Settings["JMASK"]);
                var sentences = Open(screen, Sentences);
                Assert.False(sentences.Configuration.Parameters.OfType<HemisphereNmeaSentenceParameter>().First(p => p.Message == HemisphereNmeaSentences.Gsv).IsChecked);
                Assert.True(sentences.Configuration.Parameters.OfType<HemisphereNmeaSentenceParameter>().First(p => p.Message == HemisphereNmeaSentences.Gga).IsChecked);
            });
        }

        [Fact]
        public void ValuesAPageRefuses_LeaveTheReceiverUnchanged()
        {
            var sim = new SimulatedHemisphereReceiver { Subscription = NoAtlas };
            WithScreen(sim, (screen, notifications, _) =>
            {
                Open(screen, Subscriptions);

                // A code of the wrong length is not valid: nothing is sent.
                var applyCode = Open(screen, ApplyCode);
                notifications.Clear();
                // A four-character code is rejected with one warning notification, and no command
                // goes out.
                Parameter<StringConfigurationParameter>(applyCode).Value = "1234";
                Assert.Empty(SaveAndGetPageCommands(screen, sim));
                Assert.Equal(NotificationSeverity.Warning, Assert.Single(notifications).Severity);
                // Blanks, which the page takes as no code, have nothing to apply: nothing is sent.
                Parameter<StringConfigurationParameter>(applyCode).Value = "   ";
                Assert.Empty(SaveAndGetPageCommands(screen, sim));
                // Still one notification, so blanks raise no warning of their own.
                Assert.Single(notifications);
                // Emptied so that the save below concerns only the corrections page.
                Parameter<StringConfigurationParameter>(applyCode).Value = string.Empty;

                // ATLAS is refused without its subscription, before anything is sent.
                var corrections = Open(screen, Corrections);
                // Recorded so that the check below shows the refused save left the correction
                // sources as they were.
                var sources = sim.Settings["JDIFFX,INCLUDE"];
                Select(corrections, CorrectionOption.ATLAS);
                Save(screen);
                // The refusal adds a second notification, whose title names ATLAS.
                Assert.Equal(2, notifications.Count);
                Assert.Contains("ATLAS", notifications[1].Title);
                Assert.Equal(sources, sim.Settings["JDIFFX,INCLUDE"]);
            });
        }
    
        [Fact]
        public void SubscriptionsPage_ReadWhileTheReceiverIsSilent_IsEnabledAgainOnceItAnswers()
        {
            var sim = new SimulatedHemisphereReceiver { Subscription = NoAtlas };
            WithScreen(sim, (screen, _, module) =>
            {
                var receiver = (HemisphereReceiver)module.Get<IGnssReceiverHost>().Current;
                var page = screen.Pages.First(p => p.Configuration.Key == Subscriptions).Configuration;

                // While the simulator is silent and the receiver's active configuration is
                // expired, a refresh leaves the page disabled.
                sim.Silent = true;
                receiver.ExpireActiveConfiguration();
                page.Refresh(receiver);
                Assert.False(page.IsEnabled);

                sim.Silent = false;
                // The same page object is refreshed again once the simulator answers, and it
                // becomes enabled.
                page.Refresh(receiver);
                Assert.True(page.IsEnabled);
            });
        }

        [Fact]
        public void AConfigurationRegisteredAgainUnderAnotherGroup_MovesToIt()
        {
            // Built without the app, so only the two groups registered here exist.
            var container = new ConfigurationContainer(new DebugLogger());
            container.RegisterConfigurationGroup(2, "Advanced");
            container.RegisterConfigurationGroup(3, "Subscriptions");
            var environment = new EnvironmentConfiguration();

            container.Register(environment, 2);
            // Registering the same instance again under group 3 moves it there, leaving group 2
            // empty instead of holding it in both.
            container.Register(environment, 3);

            Assert.Empty(container.GetConfigurationGroup(2).Configurations);
            Assert.Same(environment, Assert.Single(container.GetConfigurationGroup(3).Configurations));
        }

        [Fact]
        public void APickList_TakesANameItKnows_AndGivesNoValueForOneItDoesNot()
        {
            // Single throws unless the configuration has exactly one parameter.
            var pickList = (EnvironmentPickList)new EnvironmentConfiguration().Parameters.Single();
            // The lookup ignores case: "forest" gives the value of Forest.
            Assert.Equal((int)ReceiverEnvironment.Forest, pickList.GetValueAsInt("forest"));
            // An unknown name gives null rather than throwing.
            Assert.Null(pickList.GetValueAsInt("Swamp"));
        }

        [Fact]
        public void PickingTenHertz_BringsTheWarning_AndGoingBackLeavesTheReceiversRate()
        {
            var sim = new SimulatedHemisphereReceiver { Subscription = NoAtlas };
            WithScreen(sim, (screen, notifications, _) =>
            {
                var updateRate = Open(screen, UpdateRate);
                // GetOrAdd keeps the simulator's value, or seeds "5" if it has none, so rate holds
                // the receiver's rate before the change.
                var rate = sim.Settings.GetOrAdd("JASC,GPGGA", "5");
                notifications.Clear();

                // As the view's pick list does.
                var pickList = updateRate.Parameters.OfType<PickListParameterViewModel>().Single();
                pickList.SelectedItem = pickList.Parameter.AvailableItems.First(i => i.Item.Equals(ReceiverUpdateRates.Ten));
                var warning = Assert.Single(notifications);
                Assert.Equal(GARRINIX.Properties.Resources.ReduceNmeaWarningCaption, warning.Title);
                // Single throws unless exactly one action is labelled "Go Back".
                warning.Actions.Single(a => a.Label == "Go Back").Action();

                // Going back restores the earlier selection, Five.
                Assert.Equal(ReceiverUpdateRates.Five, pickList.SelectedItem.Item);
                // The restored selection counts as unchanged, so a save sends no page command.
                Assert.Empty(SaveAndGetPageCommands(screen, sim));
                Assert.Equal(rate, sim.Settings["JASC,GPGGA"]);
            });
        }

        [Fact]
        public void ANewBaudRate_ReopensThePortAtIt_AndTheReceiverKeepsStreamingAndSaving()
        {
            var sim = new SimulatedHemisphereReceiver();
            WithScreen(sim, (screen, _, module) =>
            {
                var receiver = module.Get<IGnssReceiverHost>().Current;
                var baud = Open(screen, Baud);
                var mask = Open(screen, MaskAngle);
                // The simulator's port starts at 115200.
                Assert.Equal(BaudRate.B115200, Selected(baud));

                Select(baud, BaudRate.B38400);
                Parameter<NumericConfigurationParameter>(mask).Value = 20;
                // The new baud rate and the mask angle go out in one save.
                Save(screen);

                Assert.Equal("38400", sim.Settings["JBAUD,PORTA"]);
                // After the save the app's serial data provider is reopened at the new rate.
                Assert.Equal(38400, ((SerialPortGnssDataProvider)receiver.DataProvider).BaudRate);
                Assert.Equal("20", sim.Settings["JMASK"]);
                Assert.Equal(1, Saves(sim));
                sim.Latitude = 12.5;
                // Moving the simulator and waiting for the new latitude shows that positions are
                // still parsed at the new rate.
                WaitUntil(() => receiver.Position?.Latitude == 12.5);

                Parameter<NumericConfigurationParameter>(mask).Value = 25;
                // A second save at the new rate still reaches the receiver and saves once more.
                Save(screen);
                Assert.Equal("25", sim.Settings["JMASK"]);
                Assert.Equal(2, Saves(sim));
            });
        }

        [Fact]
        public void AfterARestart_StartOnTheNtripConnectionPageAlone_ConnectsWithTheSavedSettings()
        {
            // Both WithScreen calls share this folder, so the second app start reads what the
            // first one saved.
            var root = Directory.CreateTempSubdirectory("geode-config-").FullName;
            // Port 0 lets the system pick a free port; caster.Port gives the port it bound.
            using var caster = new Caster(0, false, "GEODE1") { Credentials = "rover:secret" };
            WithScreen(new SimulatedHemisphereReceiver(), (screen, _, _) =>
            {
                // The NTRIP pages are found by configuration type, not by key.
                var ntrip = screen.Pages.First(p => p.Configuration is NtripConfiguration);
                screen.SelectedPage = ntrip;
                WaitUntil(() => !screen.IsBusy);
                var config = (NtripConfiguration)ntrip.Configuration;
                config.CasterParameter.Value = "127.0.0.1";
                config.PortParameter.Value = caster.Port.ToString();
                config.UsernameParameter.Value = "rover";
                config.PasswordParameter.Value = "secret";
                // The mount point, the page's last text field.
                config.Parameters.OfType<StringConfigurationParameter>().Last().Value = "GEODE1";
                // The NTRIP settings are saved to the app's files in root, not to the receiver.
                Save(screen);
            }, root);

            // A new simulator and a new app start, with only root carried over.
            var sim = new SimulatedHemisphereReceiver();
            WithScreen(sim, (screen, notifications, _) =>
            {
                // Only the start page is opened; the connection page is never visited in this run.
                var start = screen.Pages.First(p => p.Configuration is NtripStartConfig);
                screen.SelectedPage = start;
                WaitUntil(() => !screen.IsBusy);

                screen.ButtonCommand.Execute(Parameter<ButtonConfigurationParameter>(start));
                // Waits until corrections from the caster have been forwarded to the simulator.
                WaitUntil(() => { lock (sim.Corrections) return sim.Corrections.Count > 0; });
                // The request path carries the saved mount point, so the saved settings were used.
                Assert.Contains("GET /GEODE1 HTTP/1.1", caster.Requests);
                Assert.DoesNotContain(notifications, n => n.Severity == NotificationSeverity.Error);
            }, root);
        }
    }
}
