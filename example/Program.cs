// A host for the driver, the host's part and no more: it loads VantagePlatform, prints each device
// as it is added or updated, and drives the tiles from standard input.
using System;
using System.Collections.Generic;
using System.Linq;

using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

internal static class Program {
    private static int Main(string[] args) {
        // The exit code is 2 when the host is missing or the port is not an integer. The user and
        // the password default to empty.
        if(args.Length<2||!int.TryParse(args[1],out var port)) {
            Console.WriteLine("usage: Example <host> <port> [user] [password]");
            return 2;
        }
        string host=args[0], user=args.Length>2 ? args[2] : "", password=args.Length>3 ? args[3] : "";
        using(var platform=new VantagePlatform()) {
            var driver=platform.Driver;
            driver.onError=message => Console.WriteLine("error: "+message);
            driver.onInvalidLogin=() => Console.WriteLine("error: invalid login");
            driver.onInvalidIP=() => Console.WriteLine("error: invalid address");
            driver.onException=(message,e) => Console.WriteLine("exception: "+message+": "+e.Message);
            // A blind, which has no tile, is printed each time the driver adds or updates it; a
            // tile when it is added and then each time its entity raises a definition change.
            var watched=new HashSet<string>();
            platform.onDevice=(device,tile) => {
                // HashSet.Add is false for an ID already seen, so a tile is subscribed and printed
                // here only once. Later changes to it come through DefinitionChanged. A blind,
                // which has a null tile, is printed on every call.
                if(tile!=null&&!watched.Add(device.ID)) {
                    return;
                }
                if(tile!=null) {
                    ((BaseDriverEntity)tile.Entity).DefinitionChanged+=(sender,e) => Print(device,tile);
                }
                Print(device,tile);
            };
            platform.Connect(host,port,user,password);
            string line;
            while((line=Console.ReadLine())!=null) {
                // The line splits into at most three parts, so the last word keeps its inner
                // spaces. For example, "check admin my pass" checks the password "my pass".
                var words=line.Trim().Split(new[] { ' ' },3,StringSplitOptions.RemoveEmptyEntries);
                if(words.Length==0) {
                    continue;
                }
                if(words[0]=="quit") {
                    break;
                } else if(words[0]=="list") {
                    // Each list is cast to the base type so the three lists can be joined. For a
                    // blind, Tile gives no tile and only the device is printed.
                    foreach(var device in driver.Loads.Where(l => l.isListed).Cast<SOLNOTECBaseDevice>()
                        .Concat(driver.Blinds.Where(b => b.isListed)).Concat(driver.Keypads.Where(k => k.isListed))) {
                        Print(device,platform.Tile(device.ID));
                    }
                } else if(words[0]=="refresh") {
                    driver.refresh();
                } else if(words[0]=="check"&&words.Length>1) {
                    var result=driver.checkLogin(host,port,words[1],words.Length>2 ? words[2] : "");
                    Console.WriteLine("check: "+(result==null ? "no answer" : result.ToString()));
                } else if(words.Length>1) {
                    // Any other line with two or more words is read as "<id> <action> [value]".
                    Act(platform,words[0],words[1],words.Length>2 ? words[2] : "");
                } else {
                    Console.WriteLine("unknown command: "+line);
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Runs a tile's action, or moves a blind: open, close, stop or position.
    /// </summary>
    private static void Act(VantagePlatform platform,string id,string action,string value) {
        var tile=platform.Tile(id);
        var blind=platform.Driver.Blinds.FirstOrDefault(b => b.ID==id);
        // A tile action takes precedence over a blind verb of the same name.
        if(tile!=null&&tile.Actions.TryGetValue(action,out var handler)) {
            handler(value);
        } else if(blind!=null&&action=="open") {
            blind.setOpen();
        } else if(blind!=null&&action=="close") {
            blind.setClose();
        } else if(blind!=null&&action=="stop") {
            blind.setStop();
        } else if(blind!=null&&action=="position"&&double.TryParse(value,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var position)) {
            blind.setPosition(position/100);
        } else {
            // A position value that fails to parse also ends here, as an unknown action.
            Console.WriteLine(tile==null&&blind==null ? "unknown device: "+id : "unknown action: "+action);
        }
    }

    private static void Print(SOLNOTECBaseDevice device,CPLLCSDKPlatformExtension tile) {
        Console.WriteLine(device.ID+" "+device+(tile==null ? "" : " | "+string.Join(" ",tile.Properties.Select(p => p.Key+"="+Show(p.Value)))+" | actions: "+string.Join(",",tile.Actions.Keys)));
    }

    private static string Show(object value) {
        // A string is excluded because it is itself IEnumerable and would print char by char.
        // Other sequences print as "[a,b]".
        return value is System.Collections.IEnumerable list&&!(value is string) ? "["+string.Join(",",list.Cast<object>())+"]" : Convert.ToString(value,System.Globalization.CultureInfo.InvariantCulture);
    }
}
