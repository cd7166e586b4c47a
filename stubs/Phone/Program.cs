// Stand-in for the phone: starts the platform, then the shared app, and reads the user's
// commands from the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using QuabeRia.Apps.Common;
using QuabeRia.Apps.Common.DI;
using QuabeRia.Apps.Common.PlatformServices;
using QuabeRia.Apps.Services;
using Xamarin.Forms;

namespace QuabeRia.Phone
{
    public static class Program
    {
        public static FileStorageService Files { get; private set; }

        public static void Main(string[] args)
        {
            // PHONE_TIMEZONE is the phone's zone: the app's TimeZoneInfo.Local reads TZ.
            if (Environment.GetEnvironmentVariable("PHONE_TIMEZONE") is { Length: > 0 } zone)
                Environment.SetEnvironmentVariable("TZ", zone);
            string dataFolder = Environment.GetEnvironmentVariable("PHONE_DATA")
                ?? Path.Combine(Environment.CurrentDirectory, ".phone-data");
            Directory.CreateDirectory(dataFolder);
            Files = new FileStorageService(dataFolder);

            Device.PlatformServices = new PhonePlatformServices();
            Device.Info = new PhoneDeviceInfo();
            // The idiom is always Phone, so the app never takes a tablet layout.
            Device.SetIdiom(TargetIdiom.Phone);
            PlatformModule.RegisterDependencyServices();
            DIContainer.Init(new PlatformModule(dataFolder));
            if (Device.RuntimePlatform == Device.iOS)
                App.CustomNavigationRenderer = new NavigationRenderer();
            else
                App.MainActivity = new MainActivity();
            SubscribeDialogs();
            QuabeRia.Apps.Common.Identity.MicrosoftIdentityService.CustomWebUiFactory = () => new PhoneWebUi();
            Plugin.Messaging.CrossMessaging.DialHook = number => Screen.Print("Dialing " + number);
            Xamarin.Essentials.Clipboard.ClipboardContentChanged += async (_, _) => Screen.Print("Copied to the clipboard: " + await Xamarin.Essentials.Clipboard.GetTextAsync());

            MainLoop.Post(() =>
            {
                var app = new App();
                app.SendStart();
                Screen.Refresh(true);
            });
            new Thread(ReadCommands) { IsBackground = true, Name = "console" }.Start();
            // The screen is reprinted every 300 ms only when its text has changed, so changes made
            // outside a command show up within that time.
            new Timer(_ => MainLoop.Post(() => Screen.Refresh()), null, 300, 300);
            MainLoop.Run();
        }

        private static void ReadCommands()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string input = line;
                if (!Screen.TryAnswerQuestion(input))
                    MainLoop.Post(() => Screen.Execute(input));
            }
            MainLoop.Stop();
        }

        // MessagingCenter holds its subscribers weakly: the owner must outlive a garbage collection.
        private static readonly object DialogOwner = new object();

        /// <summary>Page.DisplayAlert and DisplayActionSheet reach the platform through MessagingCenter.</summary>
        private static void SubscribeDialogs()
        {
            var owner = DialogOwner;
            MessagingCenter.Subscribe<Page, Xamarin.Forms.Internals.AlertArguments>(owner, "Xamarin.SendAlert", (page, alert) =>
            {
                var buttons = new[] { alert.Accept, alert.Cancel }.Where(b => b != null).ToList();
                Screen.ShowDialog(alert.Title + ": " + alert.Message, buttons, choice => alert.SetResult(choice == alert.Accept));
            });
            MessagingCenter.Subscribe<Page, Xamarin.Forms.Internals.ActionSheetArguments>(owner, "Xamarin.ShowActionSheet", (page, sheet) =>
            {
                var buttons = new List<string>();
                if (sheet.Destruction != null)
                    buttons.Add(sheet.Destruction);
                buttons.AddRange(sheet.Buttons ?? Enumerable.Empty<string>());
                if (sheet.Cancel != null)
                    buttons.Add(sheet.Cancel);
                Screen.ShowDialog(sheet.Title ?? "Choose", buttons, sheet.SetResult);
            });
        }

        /// <summary>A push notification arriving: "push name {json payload}".</summary>
        public static void ReceivePush(string text)
        {
            string[] parts = text.Split(new[] { ' ' }, 2);
            var payload = parts.Length > 1
                ? JsonConvert.DeserializeObject<Dictionary<string, object>>(parts[1])
                : new Dictionary<string, object>();
            PushHandler.Shared.DidReceiveNotification(parts[0], payload);
        }

        /// <summary>
        /// The app crashes: the head's unhandled-exception handler reports it as a crash, and the
        /// user opens the app again. As in a new process, the crashed app gets no OnSleep and
        /// keeps none of its handlers.
        /// </summary>
        public static void Crash()
        {
            QuabeRia.Apps.Common.Utils.Log.Error(new InvalidOperationException("The app crashed"), isCrash: true);
            var crashed = (App)Application.Current;
            crashed.StopAppTimer();
            crashed.ViewModel.UnSubscribeEvents();
            ((PushRegistrator)DependencyService.Get<IPushRegistrator>()).DropHandlers();
            Screen.Print("The app crashed; opening it again");
            // Unlike a new process, static state survives the crash: the DI container, the
            // DependencyService singletons, Program.Files and the main loop all carry over to the
            // new App.
            var app = new App();
            app.SendStart();
            Screen.Refresh(true);
        }
    }
}
