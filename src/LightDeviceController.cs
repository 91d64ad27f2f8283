using System;
using System.Linq;

using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;

internal sealed class LightDeviceController:IDisposable {
    /// <summary>
    /// Shows a relay as a light device. _lock keeps linking, unlinking and updates from running at
    /// the same time.
    /// </summary>
    private readonly CPLLCSDKPlatformExtension _platform;
    private readonly SOLNOTECRelayAsLight _facade;
    private readonly CPLLCSDKDeviceLight _driver;
    private bool _linked;
    private readonly object _lock=new object();
    public LightDeviceController(CPLLCSDKPlatformExtension platform,SOLNOTECRelayDevice relay) {
        _platform=platform;
        _facade=new SOLNOTECRelayAsLight(relay);
        // hasUi is saved and put back after the light driver is built, so building it leaves the
        // platform setting as it was.
        bool ui=platform.Settings.hasUi;
        _driver=new SOLNOTEC.SDK.Device.CPLLCSDKDeviceLight(_platform,_facade);
        platform.Settings.hasUi=ui;
    }
    /// <summary>
    /// Gets whether the driver is currently linked.
    /// </summary>
    public bool IsActive() {
        return _linked;
    }

    /// <summary>
    /// Sets the status of this driver.
    /// </summary>
    private void SetActive(bool value) {
        _linked=value;
    }

    /// <summary>
    /// Sets up the console and exception handlers.
    /// </summary>
    public void SetConsoleHandlers(Action<string> onConsole, Action<string,Exception> onException) {
        _driver.onConsole=onConsole;
        _driver.onException=onException;
    }
    /// <summary>
    /// Purpose: Service connection state management. Establish or Remove a connection to the service.
    /// </summary>
    public void SetLinked(bool connect) {
        lock(_lock) {
            // A request for the current state does nothing.
            if(connect==IsActive()) {
                return;
            }
            if(connect) {
                // Sync first so Link publishes the relay's current state.
                _facade.sync();
                _driver.Link();
                SetActive(true);
            } else {
                // Unlinking drops DeviceVersion and every property and action whose name lacks the
                // SOLNOTEC prefix, then raises a definition change. ToList copies the keys so
                // removal does not alter the collection being walked.
                SetActive(false);
                _platform.Properties.Remove("DeviceVersion");
                foreach(var propertyName in _platform.Properties.Keys.Where(name=>!name.StartsWith("SOLNOTEC")).ToList()) {
                    _platform.Properties.Remove(propertyName);
                }
                foreach(var actionName in _platform.Actions.Keys.Where(name=>!name.StartsWith("SOLNOTEC")).ToList()) {
                    _platform.Actions.Remove(actionName);
                }
                ((BaseDriverEntity)_platform.Entity).RaiseDefinitionChangedEvent();
            }
        }
    }

    /// <summary>
    /// Purpose: Provide status updates to client.
    /// </summary>
    public void SyncAndUpdate() {
        lock(_lock) {
            // Updates while unlinked are ignored.
            if(!IsActive()) {
                return;
            }
            _facade.sync();
            _driver.Update();
        }
    }

    /// <summary>
    /// Releases unmanaged and - optionally - managed resources.
    /// </summary>
    public void Dispose() {
        _driver.Dispose();
    }
}
