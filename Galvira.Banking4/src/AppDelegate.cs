/*
 * Starts the macOS banking app in one of two ways: as a windowless command run, or as a Cocoa
 * application whose delegate hands platform events to a shared SwatAppDelegate. Main creates the
 * App and license singletons first, then picks the path from the -Cmd option. The UI path creates
 * SwatApp before NSApplication.Main, so AwakeFromNib, DidFinishLaunching and the later URL, input,
 * sleep and termination handlers can all forward to it. AwakeFromNib localizes the Edit menu,
 * loads OEM-specific or default services, and registers icon sources and image services.
 * Banking4AppStore turns a valid App Store receipt into a license key and keeps that key in step
 * with a shared group container.
 */
using System;
using System.IO;
using System.CodeDom.Compiler;
using System.Threading.Tasks;

using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

using Galvira.AppBase;
using Galvira.FinModel;
using Rectangle = CoreGraphics.CGRect;
using Point = CoreGraphics.CGPoint;
using Size = CoreGraphics.CGSize;
using Galvira.AppBase.Apple;
using Galvira.FinModelClient;
using Galvira.SuperWallet;
using Galvira.Forms;
using Galvira.BankingForms;
using Galvira.VisionML;
using System.Reflection;
using Galvira.FinTS;
using Galvira.MacBackingShared;
using Galvira.Mac;
using Galvira.InAppPurchase;
using Galvira.StartForms;
using Galvira.Biometric;

namespace Galvira.Banking4
{
	[Register ("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate, ITryKeepAlive
	{
        /// <summary>
        /// Set in AwakeFromNib to the instance the nib creates; it stays null in command mode.
        /// </summary>
        public static AppDelegate Singleton;
        /// <summary>
        /// Assigned only in _RunUIApp, so every forwarding method below depends on the UI path
        /// having run first.
        /// </summary>
        public static SwatAppDelegate SwatApp;

		const string BANKING4XMIGRATION = "BANKING4XMIGRATION";
        private InAppPurchaseStoreImpl m_aInAppPurchaseStoreImpl;

        //
        //
        //

        static void Main(string[] args)
        {
            try
            {
                NSApplication.Init();
                // GetEntryAssembly can return null, for example when hosted; the calling assembly
                // is used instead so SetAppSingleton always receives an assembly.
                Assembly vAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly();
                App.SetAppSingleton(new AppImpl(), vAssembly);
                ModelLicense.Singleton = new ModelLicenseImpl();

                // Args is read from App.Singleton, so this check only works after SetAppSingleton
                // above.
                if (App.Singleton.Args.GetBoolOption("-Cmd"))
                {
                    // The command result becomes the process exit code, so a calling script can
                    // test it.
                    Environment.ExitCode = _RunAsCmd();
                }
                else
                {
                    _RunUIApp(args);
                }
            }
            catch (Exception vEx)
            {
                App.Singleton.Logging.Exception(vEx, "Main");
                App.Singleton.Logging.Message("OSX:" + Foundation.NSProcessInfo.ProcessInfo.OperatingSystemVersionString);
                // A run that ended in an exception is no success to the script that called it.
                Environment.ExitCode = ModelConsole.RC_FAILED;
            }
        }

        private static void _RunUIApp(string[] args)
        {
            SwatApp = new SwatAppDelegate();
            // Windows for a wallet are created through MainController whenever SwatApp asks to
            // open one.
            SwatApp.OpenWalletHandler = (aParentWindow, aWalletInfo, aOnCompletion) =>
                MainController.Create(aParentWindow, aWalletInfo, aOnCompletion);

            // Loads the main nib, which triggers AwakeFromNib, and then runs the event loop until
            // the app quits; SwatApp must already exist at this point.
            NSApplication.Main (args);
        }

        static int _RunAsCmd()
        {
            AppArgs vArgs = App.Singleton.Args;
            // Initial value only; the task below overwrites it before it is returned.
            int nRC = 20000;
            using (ModelConsole vModelConsole = new ModelConsole())
            {
                // The work runs on a thread-pool thread while the main thread blocks in Wait; an
                // exception inside the task comes back from Wait wrapped in an AggregateException
                // and reaches Main's catch.
                Task.Run(() =>
                {
                    nRC = vModelConsole.OpenOrCreate(vArgs);
                    // Execute runs only after a successful open or create; any other open result
                    // is returned unchanged as the exit code.
                    if (nRC == ModelConsole.RC_OK)
                    {
                        nRC = vModelConsole.Execute(vArgs);
                    }
                }).Wait();
            }
            // The ModelConsole has already been disposed here, because the using block ends only
            // after Wait returns.
            return nRC;
        }

        #region ITryKeepAlive Implementation

        /// <summary>
        /// Forwarded to SwatApp; fRestart is passed through without change.
        /// </summary>
        public void KeepAlive(bool fRestart)
        {
            SwatApp.KeepAlive(fRestart);
        }

        public void StopTimeOut(bool fStop)
        {
            SwatApp.StopTimeOut(fStop);
        }

        public void TryKeepAlive(NSEvent aEvent)
        {
            SwatApp.TryKeepAlive(aEvent);
        }
        #endregion

        public override void AwakeFromNib()
        {
            // Security-scoped access to the two bookmarked folders is requested before anything
            // else in this method runs.
            WalletListFolderSecurityScoped.GrantAccess("WalletListFolderBookMark");
            WalletListFolderSecurityScoped.GrantAccess("BackupFolderBookMark");

            Singleton = this;

            base.AwakeFromNib();
            // EditMenu is handed over before SwatApp.AwakeFromNib, so SwatApp already holds the
            // outlet when its own setup runs.
            SwatApp.EditMenu = EditMenu;
            SwatApp.AwakeFromNib();

            // Txt.Get falls back to the key itself when a text is missing, so a missing
            // translation shows the key rather than an empty title.
            EditMenu.Title = Txt.Get("AppDelegate_MenuItemEdit");
            EditMenu.Submenu.Title = Txt.Get("AppDelegate_MenuItemEdit");
            MenuItemUndo.Title = Txt.Get("AppDelegate_MenuItemEditUndo");
            MenuItemRedo.Title = Txt.Get("AppDelegate_MenuItemEditRedo");
            MenuItemCut.Title = Txt.Get("AppDelegate_MenuItemEditCut");
            MenuItemCopy.Title = Txt.Get("AppDelegate_MenuItemEditCopy");
            MenuItemPaste.Title = Txt.Get("AppDelegate_MenuItemEditPaste");
            MenuItemDelete.Title = Txt.Get("AppDelegate_MenuItemEditDelete");
            MenuItemSelectAll.Title = Txt.Get("AppDelegate_MenuItemEditSelectAll");

            if (ModelOEM.OEMName == "SELNEVEX")
            {
                // The OEM module is loaded by assembly name and instantiated by reflection;
                // Assembly.CreateInstance returns null if the type name is not found in that
                // assembly.
                ModelOEM.OEMProxy = Assembly.Load(new AssemblyName("Galvira.Selnevex.Mac")).CreateInstance("Galvira.Selnevex.OEMSelnevex");
            }
            else if (ModelOEM.OEMName == "ALRELOR")
            {
                ModelOEM.OEMProxy = Assembly.Load(new AssemblyName("Galvira.Alrelor")).CreateInstance("Galvira.Alrelor.OEMAlrelor");
            }
            else
            {
                // Only builds without a recognized OEM name install these services; the accounting
                // service also depends on the ModelOEM flag.
                FimService.Install(false);
                if (ModelOEM.SupportsAccountingService) FimAccountingService.Install();
            }

            FormIconsSourceCollection vSourceCollection = FormIconsSourceCollection.Singleton;
            vSourceCollection.AddSource("StartFormImages.bin", true);
            vSourceCollection.AddSource("BankingToolImages.bin", true);
            vSourceCollection.AddSource("BankingCategoryImages.bin", true);
            vSourceCollection.AddSource("CountryImages.bin", false);
            vSourceCollection.AddSource("BankingCardImages.bin", false);
            vSourceCollection.AddSource(FormsIconsSourceLocal.ID, new FormsIconsSourceLocal());
            vSourceCollection.AddSource(FlagIconSource.ID, new FlagIconSource());


            // The OEM proxy joins the online-script callbacks only when it implements that
            // interface; the is check also rejects null.
            if (ModelOEM.OEMProxy != null && ModelOEM.OEMProxy is IOnlineScriptCallback)
            {
                OnlineScript.Callbacks.Add(ModelOEM.OEMProxy as IOnlineScriptCallback);
            }

            if (App.Singleton.Args.GetBoolOption("-IgnoreSSLErrors"))
            {
                // The flag is set only when the option is present; otherwise it keeps its existing
                // value.
                FinCommServiceHttp.IgnoreSSLErrors = true;
            }

            PhotoGrabber.Singleton = new MacBanking.Vision.PhotoGrabberImpl();
            QRService.SetQRService(new MacBanking.Vision.QRRecogImpl());

            if (App.Singleton.AppSandboxed)
            {
                // The App Store purchase handler is installed only for sandboxed builds; otherwise
                // InAppStore.Singleton is left as it is.
                InAppStore.Singleton = new Banking4AppStore();
            }
        }

		public override void DidFinishLaunching (Foundation.NSNotification notification)
		{
            // The biometric implementation is set before SwatApp finishes launching, so it is
            // already available to that step.
            TouchKey.SetTouchKeyImpl(new Biometric.TouchKeyImpl());

            SwatApp.DidFinishLaunching (notification);

            // Register URL handler to support URL calls with arguments
            NSAppleEventManager.SharedAppleEventManager.SetEventHandler(this, new Selector("handleGetURLEvent:withReplyEvent:"), AEEventClass.Internet, AEEventID.GetUrl);

            _SubscribteToShutdownNotifications();

            // Every key press, click or scroll the application receives keeps the open wallet alive.
            NSEvent.AddLocalMonitorForEventsMatchingMask(NSEventMask.KeyDown | NSEventMask.LeftMouseDown | NSEventMask.RightMouseDown | NSEventMask.ScrollWheel, aEvent =>
            {
                TryKeepAlive(aEvent);
                // Returning the event unchanged lets AppKit dispatch it normally; the monitor only
                // observes input.
                return aEvent;
            });
		}

		public override bool OpenFile (NSApplication sender, string filename)
		{
            return SwatApp.OpenFile (sender, filename);
		}

        public override void OpenUrls(NSApplication application, NSUrl[] urls)
        {
            // A null or empty array is ignored, and only the first URL is handled; any others are
            // dropped.
            if (urls != null && urls.Length > 0)
            {
                string sUrl = urls[0].AbsoluteString;
                SwatApp.HandleGetURLEvent(sUrl);
            } 
        }

        // called by Url-Handler
        [Export("handleGetURLEvent:withReplyEvent:")]
        void HandleGetURLEvent(NSAppleEventDescriptor aDescriptor, NSAppleEventDescriptor aReplyEvent)
        {
            // Extract action-parameter
            string sAEKeyDirectObject = "----";
            // Packs the four characters into a 32-bit Apple Event keyword, first character in the
            // high byte; each '-' is 0x2D, giving 0x2D2D2D2D.
            uint nAEKeyDirectObject = ((uint)sAEKeyDirectObject[0] << 24) | ((uint)sAEKeyDirectObject[1] << 16) |
                                      ((uint)sAEKeyDirectObject[2] << 8) | (uint)sAEKeyDirectObject[3];
            string sUrl = aDescriptor.ParamDescriptorForKeyword(nAEKeyDirectObject).StringValue;
            SwatApp.HandleGetURLEvent(sUrl);
            
            // Force refresh of notification window
            if (BankingMainWindowController.Shared != null)
            {
                // Runs after SwatApp has handled the URL, so the notification window shows the
                // state that URL produced; it is skipped when no main window controller exists.
                BankingMainWindowController.Shared.RefreshModelNotifications();
            }
        }

        public void AddCustomWindowMenuItems(NSMenuItem[] vItems)
        {
            SwatApp.AddCustomWindowMenuItems(vItems);
        }

        public void RestoreSwatWindowMenuItems()
        {
            SwatApp.RestoreSwatWindowMenuItems();
        }

        public override bool ApplicationShouldTerminateAfterLastWindowClosed (NSApplication aApplication)
		{
			// Closing the last window quits the application.
			return true;
		}

		public override void WillTerminate (Foundation.NSNotification notification)
		{
            SwatApp.WillTerminate(notification);
		}

        private void _SubscribteToShutdownNotifications()
        {
            // Sleep and power-off notifications from the workspace are both routed to SwatApp
            // through the two handlers below.
            NSWorkspace.Notifications.ObserveWillSleep(_ReceiveSleepNotifation);
            NSWorkspace.Notifications.ObserveWillPowerOff(_ReceivePowerOffNotifation);
        }

        private void _ReceiveSleepNotifation(object sender, NSNotificationEventArgs note)
        {
            SwatApp.ReceiveSleepNotifation(sender, note);
        }

        private void _ReceivePowerOffNotifation(object sender, NSNotificationEventArgs note)
        {
            SwatApp.ReceivePowerOffNotifation(sender, note);
        }

        [Outlet]
        NSMenuItem AppMenu { get; set; }

        [Outlet]
        NSMenuItem EditMenu { get; set; }

        [Outlet]
        NSMenuItem MenuItemCopy { get; set; }

        [Outlet]
        NSMenuItem MenuItemCut { get; set; }

        [Outlet]
        NSMenuItem MenuItemDelete { get; set; }

        [Outlet]
        NSMenuItem MenuItemHelp { get; set; }

        [Outlet]
        NSMenuItem MenuItemPaste { get; set; }

        [Outlet]
        NSMenuItem MenuItemRedo { get; set; }

        [Outlet]
        NSMenuItem MenuItemSelectAll { get; set; }

        [Outlet]
        NSMenuItem MenuItemUndo { get; set; }

        void ReleaseDesignerOutlets()
        {
            // Each outlet is disposed and then set to null, so calling this twice does no harm.
            if (AppMenu != null)
            {
                AppMenu.Dispose();
                AppMenu = null;
            }

            if (EditMenu != null)
            {
                EditMenu.Dispose();
                EditMenu = null;
            }

            if (MenuItemCopy != null)
            {
                MenuItemCopy.Dispose();
                MenuItemCopy = null;
            }

            if (MenuItemCut != null)
            {
                MenuItemCut.Dispose();
                MenuItemCut = null;
            }

            if (MenuItemDelete != null)
            {
                MenuItemDelete.Dispose();
                MenuItemDelete = null;
            }

            if (MenuItemHelp != null)
            {
                MenuItemHelp.Dispose();
                MenuItemHelp = null;
            }

            if (MenuItemPaste != null)
            {
                MenuItemPaste.Dispose();
                MenuItemPaste = null;
            }

            if (MenuItemRedo != null)
            {
                MenuItemRedo.Dispose();
                MenuItemRedo = null;
            }

            if (MenuItemSelectAll != null)
            {
                MenuItemSelectAll.Dispose();
                MenuItemSelectAll = null;
            }

            if (MenuItemUndo != null)
            {
                MenuItemUndo.Dispose();
                MenuItemUndo = null;
            }
        }
    }

    /// <summary>
    /// Connects App Store purchases of the single license to the BANKING license feature.
    /// </summary>
    public class Banking4AppStore : InAppPurchaseStoreImpl
    {
        /// <summary>
        /// Product identifier compared with each product's Sku in OnChange.
        /// </summary>
        string sPurchaseID = "com.galvira.Banking4.SingleLicense";

        public Banking4AppStore()
        {
        }

        public override bool CanStartLicenseCode
        {
            get { return true; }
        }

        public override void StartLicenseCode(IFormHost aHost)
        {
            // When the panel's callback runs, notifications are produced again if a model is open,
            // so the license state on screen is updated.
            StartLicensePanel vPanel = new StartLicensePanel(() =>
            {
                if (ModelSession.Singleton != null && ModelSession.Singleton.Model != null)
                {
                    ModelSession.Singleton.Model.ProduceNotifications();
                }
            });
            aHost.ShowForm(vPanel, new System.Object(), FormMode.Dialog);
        }

        public override void OnChange(object sender, EventArgs e)
        {
            // The base class updates its state first, so GetProducts and GetReceipt below read the
            // changed data.
            base.OnChange(sender, e);

            foreach(var vProduct in GetProducts())
            {
                if (vProduct.Sku == sPurchaseID)
                {
                    var vReceipt = GetReceipt(vProduct);
                    if (vReceipt != null && vReceipt.IsValid)
                    {
                        AppLicenseFeature vFeature = App.Singleton.License.Policy.FindFeature("BANKING", null);
                        // A license is generated only when the BANKING feature exists and has no
                        // key yet; a feature that already holds a key is left alone.
                        if (vFeature != null && string.IsNullOrEmpty(vFeature.LicenseKey))
                        {
                            _GenerateLicense(vFeature, vReceipt);
                            if (ModelSession.Singleton != null && ModelSession.Singleton.Model != null)
                            {
                                // Producing notifications is queued on the main thread rather than
                                // run here.
                                NSThread.MainThread.BeginInvokeOnMainThread(() =>
                                {
                                    ModelSession.Singleton.Model.ProduceNotifications();
                                });
                            }
                        }
                    }
                }
            }
        }

        void _GenerateLicense(AppLicenseFeature aFeature, IInAppPurchaseReceipt aRecipt)
        {
            // The original receipt identifier is the input used to generate the license.
            string sReceiptIdentifier = (aRecipt as InAppPurchaseReceiptImpl).OriginalRecieptIdentifier;
            aFeature.GenerateLicense(sReceiptIdentifier, true, new byte[] { 255, 255 });
            // Copies the new key into the shared container right after it is generated.
            MigrateLicense();
        }

        public static void MigrateLicense()
        {
            // Synchronizes the BANKING feature's key and owner with the shared group container, in
            // whichever direction is missing.
            AppLicenseFeature vFeature = App.Singleton.License.Policy.FindFeature("BANKING", null);
            if (vFeature != null)
            {
                string sAppID = App.Singleton.Manifest.AppProductID;
                // Setting names join product ID, feature code, SKU and a suffix; with ID "A", code
                // "B" and SKU "C" they become "ABCLicenseKey" and "ABCLicenseOwner".
                string sLicenseKey = sAppID + vFeature.Code + vFeature.SKU + "LicenseKey";
                string sLicenseOwner = sAppID + vFeature.Code + vFeature.SKU + "LicenseOwner";

                // Without a local key, owner and key are loaded from the shared container.
                if (string.IsNullOrEmpty(vFeature.LicenseKey))
                {
                    vFeature.LicenseOwner = MacGroupContainer.GetSharedContainerSetting(sLicenseOwner);
                    vFeature.LicenseKey = MacGroupContainer.GetSharedContainerSetting(sLicenseKey);
                }
                else
                {
                    // With a local key, it is written only if the container has no key yet, so a
                    // key already stored there is never overwritten.
                    if (MacGroupContainer.GetSharedContainerSetting(sLicenseKey) == null)
                    {
                        MacGroupContainer.SetSharedContainerSetting(sLicenseKey, vFeature.LicenseKey);
                        MacGroupContainer.SetSharedContainerSetting(sLicenseOwner, vFeature.LicenseOwner);
                    }
                }
            }
        }
    }
}
