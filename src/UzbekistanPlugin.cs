/*
 * Plugin entry point that registers this module's cash register factory with the host and keeps
 * the registration in a disposable collection, so disposing the plugin releases it. A license
 * restriction or registration failure is logged as a warning and leaves the plugin loaded with
 * nothing registered.
 */
using System;
using System.Reactive.Disposables;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api.UzFiscalModuleDalvobex {
    [PluginLicenseModuleId(21025701)]
    public sealed class UzbekistanPlugin : IFrontPlugin, IDisposable {
        #region Disposable

        // subscription object
        private CompositeDisposable subscriptions;

        public void Dispose() {
            // dispose event subscriptions
            subscriptions?.Dispose();
            // Clearing the field makes a second Dispose call do nothing.
            subscriptions = null;
        }

        #endregion
        
        public UzbekistanPlugin() {
            PluginContext.Log.Info("Registering Uzbekistan cash register plugin...");
            PluginFactory factory = new PluginFactory();

            subscriptions = new CompositeDisposable();
            try {
                // register the cash register factory provided by this plugin
                subscriptions.Add(
                    PluginContext.Operations.RegisterCashRegisterFactory(factory)
                );
            }
            catch(LicenseRestrictionException ex) {
                PluginContext.Log.Warn(ex.Message);
                // Returning here skips the success message; subscriptions stays an empty
                // collection.
                return;
            } catch (PaymentSystemRegistrationException ex) {
                PluginContext.Log.WarnFormat("Uzbekistan plugin registration error, name=" + factory.CodeName + ", reason: " + ex.Message);
                return;
            }

            PluginContext.Log.InfoFormat("Uzbekistan plugin: '" + factory.CodeName +
                                         "' was successfully registered on server.");
        }
    }
}
