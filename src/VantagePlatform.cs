using System;
using System.Collections.Generic;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Device.Vantage;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;

/// <summary>
/// The class that the host loads. It creates the driver and its debug switch, and gives each
/// device that the driver adds a tile: relay loads through LightDeviceController, other loads
/// through CPLLCSDKDeviceLight and keypads as interlock lists. Blinds have no tile; the host reaches
/// them through Driver.Blinds.
/// </summary>
public sealed class VantagePlatform:IDisposable {
    private readonly SOLNOTECVantage _driver=new SOLNOTECVantage();
    private readonly SOLNOTECDebugSwitch _debug;
    private readonly Dictionary<string,CPLLCSDKPlatformExtension> _tiles=new Dictionary<string,CPLLCSDKPlatformExtension>();
    private readonly Dictionary<string,LightDeviceController> _relays=new Dictionary<string,LightDeviceController>();
    private readonly Dictionary<string,CPLLCSDKDeviceLight> _lights=new Dictionary<string,CPLLCSDKDeviceLight>();
    private readonly Dictionary<string,CPLLCSDKDeviceListInterlock> _keypads=new Dictionary<string,CPLLCSDKDeviceListInterlock>();
    private readonly object _lock=new object();
    /// <summary>
    /// Raised after each device that the driver adds or updates has reached its tile (null for a
    /// blind).
    /// </summary>
    public Action<SOLNOTECBaseDevice,CPLLCSDKPlatformExtension> onDevice;

    public VantagePlatform() {
        _driver.onAdd=OnAdd;
        _driver.onUpdate=OnUpdate;
        _debug=new SOLNOTECDebugSwitch(typeof(VantagePlatform).Assembly,"Vantage",false);
        _debug.onChanged=SetDebugging;
        _debug.onException=OnException;
        _debug.Start();
    }

    public SOLNOTECVantage Driver => _driver;

    /// <summary>
    /// Gets the tile of a device by its ID, or null.
    /// </summary>
    public CPLLCSDKPlatformExtension Tile(string id) {
        lock(_lock) {
            return _tiles.TryGetValue(id,out var tile) ? tile : null;
        }
    }

    public bool Connect(string host,int port,string username,string password) {
        return _driver.Link(host,port,username,password,_debug.isOn);
    }

    /// <summary>
    /// Debugging turns the driver's console and its testing trace on and off.
    /// </summary>
    private void SetDebugging(bool on) {
        _driver.setConsole(on ? _debug.Log : (Action<string>)null);
        _driver.setTesting(on);
    }

    private void Trace(string message) {
        if(_debug.isOn) {
            _debug.Log(message);
        }
    }

    private void OnException(string message,Exception e) {
        _driver.onException?.Invoke(message,e);
    }

    private void OnAdd(SOLNOTECBaseDevice device) {
        CPLLCSDKPlatformExtension tile;
        lock(_lock) {
            // A device announced again by a later Link keeps its tile.
            if(_tiles.ContainsKey(device.ID)) {
                tile=null;
            } else if(device is VantageLoad load && load.isRelay) {
                tile=new CPLLCSDKPlatformExtension(device.ID);
                var relay=new LightDeviceController(tile,load);
                relay.SetConsoleHandlers(Trace,OnException);
                _relays[device.ID]=relay;
            } else if(device is SOLNOTECLightDevice light) {
                tile=new CPLLCSDKPlatformExtension(device.ID);
                var driver=new CPLLCSDKDeviceLight(tile,light) { onConsole=Trace,onException=OnException };
                _lights[device.ID]=driver;
                driver.Link();
            } else if(device is VantageKeypad keypad) {
                tile=new CPLLCSDKPlatformExtension(device.ID);
                var list=new CPLLCSDKDeviceListInterlock(tile,keypad,"Button") { onConsole=Trace };
                // A press at the wall makes its entry current.
                keypad.onPressed=(pad,index)=>list.setMode(pad.Items()[index][0]);
                _keypads[device.ID]=list;
            } else {
                tile=null;
            }
            if(tile!=null) {
                _tiles[device.ID]=tile;
            }
        }
        OnUpdate(device);
    }

    private void OnUpdate(SOLNOTECBaseDevice device) {
        CPLLCSDKPlatformExtension tile;
        lock(_lock) {
            _tiles.TryGetValue(device.ID,out tile);
            if(_relays.TryGetValue(device.ID,out var relay)) {
                relay.SetLinked(device.isAvailable);
                relay.SyncAndUpdate();
            } else if(_lights.TryGetValue(device.ID,out var light)) {
                light.Update();
            } else if(_keypads.TryGetValue(device.ID,out var list)) {
                list.Update();
            }
        }
        onDevice?.Invoke(device,tile);
    }

    public void Dispose() {
        _driver.Dispose();
        _debug.Dispose();
        lock(_lock) {
            foreach(var relay in _relays.Values) {
                relay.Dispose();
            }
            foreach(var light in _lights.Values) {
                light.Dispose();
            }
            foreach(var list in _keypads.Values) {
                list.Dispose();
            }
        }
    }
}
