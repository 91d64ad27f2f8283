/*
 * Talks to a Vantage controller over one TCP socket by sending XML integration requests and
 * reading XML replies. OnRx decodes received bytes as UTF-8 into a shared accumulator and signals
 * an event; Transceive sends a request, polls that accumulator until the end of the reply appears,
 * and hands the reply to ParseXMLChunk. Login, GetSysInfo and QueryItems build on Transceive and
 * read fields from the returned element. Connect must succeed first, and once one exchange fails
 * every later request returns null without sending.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

using SOLNOTEC.Support;
using SOLNOTEC.Device.Vantage;

internal sealed class VantageXmlClient:IDisposable {
    #region Private members
    private readonly string _host;
    private readonly int _port;
    private readonly int _timeout;
    /// <summary>
    /// Set to true on a send failure, timeout, disconnect or exception in Transceive; nothing here
    /// sets it back.
    /// </summary>
    private bool _failed;
    public Action<string> ConsoleLog;
    public Action<string,Exception> ErrorLog;
    private readonly SOLNOTECTcp _socket=new SOLNOTECTcp() { autoReconnect=false };
    /// <summary>
    /// Shared between OnRx, which appends, and Transceive, which clears and consumes; every access
    /// locks on it.
    /// </summary>
    private readonly StringBuilder _accumulator=new StringBuilder();
    /// <summary>
    /// Set by OnRx after each append so the wait in Transceive wakes early.
    /// </summary>
    private readonly AutoResetEvent _received=new AutoResetEvent(false);
    /// <summary>
    /// Kept for the life of the client so a UTF-8 character split across two receive buffers is
    /// completed on the next call.
    /// </summary>
    private Decoder _rxDecoder=Encoding.UTF8.GetDecoder();
    internal VantageXmlClient(string host,int port,bool useTls,int timeout,bool trace,Action<string> onTrace,Action<string,Exception> onError) {
        _host=host;
        _port=port;
        _timeout=timeout;
        ConsoleLog=onTrace;
        ErrorLog=onError;
        _socket.useTls=useTls;
        _socket.connectTimeout=5;
        _socket.traceRx=false;
        // Socket tracing reaches the trace handler only when trace is true.
        _socket.onConsole=trace?onTrace:null;
        _socket.onException=OnException;
        _socket.onRx=OnRx;
    }
    #endregion
    #region Private constants
    /// <summary>
    /// Matches any character outside tab, line feed, carriage return and the ranges from space
    /// upward that XML 1.0 allows; surrogates are kept so characters beyond the basic plane
    /// survive.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex _invalidXmlCharacters=new System.Text.RegularExpressions.Regex(
        @"[^\x09\x0A\x0D\x20-\uD7FF\uE000-\uFFFD\uD800-\uDFFF]",
        System.Text.RegularExpressions.RegexOptions.Compiled
    );
    #endregion
    #region Public members
    /// <summary>
    /// Determines if the socket is connected.
    /// </summary>
    public bool IsConnected() {
        return _socket.isConnected;
    }
    #endregion

    #region Implement IDisposable
    /// <summary>
    /// Dispose of instance
    /// </summary>
    public void Dispose() {
        ConsoleLog?.Invoke("Dispose driver");
        // Failures while closing go to ErrorLog and are not rethrown.
        try {
            _socket.UnLink();
            _socket.Dispose();
            _received.Dispose();
        } catch(Exception e){
            ErrorLog?.Invoke("Dispose driver",e);
        }
    }
    #endregion

    #region Public members
    /// <summary>
    /// Opens the connection to the Vantage system's control subnet.
    /// </summary>
    internal bool Connect() {
        ConsoleLog?.Invoke($"Open socket to {_host} port {_port} using TLS={_socket.useTls}");
        return _socket.Link(_host,_port,true);
    }
    /// <summary>
    /// Authenticate to the Vantage control subnet.
    /// </summary>
    /// <returns>true if authentication was successful.</returns>
    internal bool? Login(string username,string password) {
        ConsoleLog?.Invoke($"Authenticate {username}");
        var element=Transceive("Login",$"<Username>{EscapeXml(username)}</Username><Password>{EscapeXml(password)}</Password>",0);
        // Null means no usable reply; true only when the trimmed Status text equals success in any
        // letter case, so a missing Status gives false.
        return element==null ? (bool?)null : (element.SelectSingleNode("Status")?.InnerText??string.Empty).Trim().Equals("success",StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gets system information from the controller.
    /// </summary>
    internal VantageSysInfo GetSysInfo() {
        ConsoleLog?.Invoke($"Query system information");
        var element=Transceive("ExecCommand","<Var>SV_SYSINFO_VAR</Var><Cmd>GETPROJECTSYSTEMMASTER</Cmd>")?.SelectSingleNode("//Result") as XmlElement;
        if(element==null) {
            return null;
        }

        // A missing or non-numeric SysMaster falls back to master number 1.
        var sysInfo=new VantageSysInfo { SerialNumber=(element["Serial"]?.InnerText??string.Empty).Trim(),MasterNumber=ParseIntOrDefault(element["SysMaster"]?.InnerText,1) };
        var project=element["SystemMembers"];
        if(project!=null) {
            foreach(XmlElement member in project.GetElementsByTagName("ProjectSystemMember")) {
                var id=ParseIntOrDefault(member.InnerText,0);
                // Peers keep each positive member id once and leave out the master; for example,
                // members 1, 2, 2 and 3 with master 1 give peers 2 and 3.
                if(id > 0 && id!=sysInfo.MasterNumber && !sysInfo.Peers.Contains(id)) {
                    sysInfo.Peers.Add(id);
                }
            }
        }
        return sysInfo;
    }

    /// <summary>
    /// Gets a list of objects that match specified load type.
    /// </summary>
    /// <param name="loadType">The load type to query.</param>
    /// <param name="timeout">The time in seconds to wait for a response.</param>
    /// <returns>Returns a list of load objects.</returns>
    internal List<XmlElement> QueryItems(string loadType,int timeout) {
        ConsoleLog?.Invoke($"Query {loadType} load(s)");
        var result=new List<XmlElement>();
        // The timeout argument only adds a Var element to the request; the wait for the reply
        // always uses the constructor's timeout.
        var find=Transceive("FindInDatabaseAdvanced",$"<Keyword>{EscapeXml(loadType)}</Keyword><XQLConstraint></XQLConstraint>",timeout);
        if(find==null) {
            return null;
        }
        // The Unique handle from the first reply is passed back as NextFindIndex by the paging
        // requests; no handle means nothing matched.
        var uniqueId=(find.SelectSingleNode("Unique")?.InnerText??string.Empty).Trim();
        if(uniqueId.Length==0) {
            ConsoleLog?.Invoke($"No {loadType} loads were found.");
            return result;
        }

        // Pages of up to 50 are read until a reply has no SearchResults or yields no element,
        // capped at 10000 pages; any failed page makes the whole result null.
        for(int page=0;page< 10000;page++) {
            var reply=Transceive("FindInDatabaseAdvanced",$"<NextFindIndex>{uniqueId}</NextFindIndex><NumResults>{50}</NumResults>", timeout);
            if(reply==null) {
                return null;
            }
            if(!(reply.SelectSingleNode("SearchResults") is XmlElement searchResults)) {
                break;
            }
            var found=0;
            foreach(var node in searchResults.ChildNodes) {
                if(!(node is XmlElement keywordResult) || keywordResult.Name!="KeywordResult") {
                    continue;
                }
                // Only the first child element of each KeywordResult is kept.
                foreach(var child in keywordResult.ChildNodes) {
                    if(child is XmlElement deviceDef) {
                        result.Add(deviceDef);
                        found++;
                        break;
                    }
                }
            }
            if(found==0) {
                break;
            }
        }

        // A last request with NumResults 0 is sent on the same handle; if it fails, the loads
        // already collected are dropped and null is returned.
        if(Transceive("FindInDatabaseAdvanced",$"<NextFindIndex>{uniqueId}</NextFindIndex><NumResults>{0}</NumResults>",timeout) == null ) {
            return null;
        }

        ConsoleLog?.Invoke($"Found {result.Count} {loadType} load(s).");
        return result;
    }
    #endregion

    #region Private members
    private XmlElement Transceive(string kind,string body,int timeout=0) {
        ConsoleLog?.Invoke($"Tx {kind} timeout={timeout} failed={_failed}");
        if(_failed) {
            return null;
        }
        try {
            lock(_accumulator) {
                // Leftover text from earlier replies is dropped so it cannot be taken for this
                // reply.
                _accumulator.Clear();
            }

            // The request is followed by the opening of a second request with the same Call,
            // closed on send; the Var prefix, holding the timeout, is added only for a positive
            // timeout.
            var xmlMessage=(timeout > 0 ? @"<Var Targetted=""TRUE"" VerifiedSend=""TRUE"" Mode=""READ"" MsgID=""1"">{3}</Var>" : "")+@"<IIntegrationRequest><Call Targetted=""TRUE"" VerifiedSend=""TRUE"" Mode=""READ"">{0}</Call>{1}</IIntegrationRequest><IIntegrationRequest><Call Targetted=""TRUE"" VerifiedSend=""TRUE"" Mode=""READ"">{0}</Call>";
            var request=string.Format(xmlMessage,kind,body,timeout,timeout);

            if(!_socket.TxSend(request+"</IIntegrationRequest>")) {
                _failed=true;
                return null;
            }

            // Finding this text in the received data marks that the first reply's closing tag has
            // arrived, so everything before it is one complete reply.
            var detector=@"</IIntegrationRequest><IIntegrationRequest><Call Targetted=""TRUE"" VerifiedSend=""TRUE"" Mode=""READ"">"+kind+"</Call>";
            var deadline=DateTime.UtcNow.AddSeconds(_timeout);
            while(DateTime.UtcNow < deadline) {
                string chunk=null;
                lock(_accumulator) {
                    var received=_accumulator.ToString();
                    var detectorIndex=received.IndexOf(detector,StringComparison.Ordinal);
                    if(detectorIndex>=0) {
                        // The chunk ends with the reply's own closing tag. The rest stays in the
                        // accumulator until the next call clears it.
                        chunk=received.Substring(0,detectorIndex+"</IIntegrationRequest>".Length);
                        _accumulator.Remove(0,detectorIndex+detector.Length);
                    }
                }
                if(chunk!=null) {
                    return ParseXMLChunk(chunk);
                }
                if(!_socket.isConnected) {
                    break;
                }
                // Waits at most 250 ms for OnRx before checking again, so a missed signal costs at
                // most that delay.
                _received.WaitOne(250);
            }
            ConsoleLog?.Invoke($"Read socket to {kind} timed out.");
        } catch(Exception e) {
            ErrorLog?.Invoke($"Read socket to {kind}",e);
        }
        // Reached on timeout, disconnect or exception, including an XML parse error from
        // ParseXMLChunk.
        _failed=true;
        return null;
    }

    private XmlElement ParseXMLChunk(string chunk) {
        ConsoleLog?.Invoke($"Parse {chunk.Length} characters.");
        // This is a kludge to remove malformed parts of the XML.
        string received=_invalidXmlCharacters.Replace(chunk,string.Empty);
        // Skips constructs starting with <? or <!, so a chunk opening with an XML declaration is
        // parsed from the next tag. No element start gives null, which Transceive returns without
        // marking failure.
        int rootStartIndex=received.IndexOf('<');
        while(rootStartIndex>=0 && (rootStartIndex + 1 < received.Length && (received[rootStartIndex+1]=='?' || received[rootStartIndex+1]=='!'))) {
            rootStartIndex=received.IndexOf('<',rootStartIndex+1);
        }
        if(rootStartIndex < 0) {
            return null;
        }
        var xml=new XmlDocument();
        xml.LoadXml(received.Substring(rootStartIndex));
        return xml.DocumentElement;
    }

    private void OnRx(byte[] buffer) {
        ConsoleLog?.Invoke($"Receive {buffer?.Length} bytes.");
        if(buffer==null||buffer.Length==0) {
            return;
        }
        var characters=new char[_rxDecoder.GetCharCount(buffer,0,buffer.Length)];
        var count=_rxDecoder.GetChars(buffer,0,buffer.Length,characters,0);
        lock(_accumulator) {
            _accumulator.Append(characters,0,count);
        }
        _received.Set();
    }
    internal static string EscapeXml(string unescaped) {
        // Replaces the five XML special characters with entities; null input becomes an empty
        // string.
        return SecurityElement.Escape(unescaped??string.Empty)??string.Empty;
    }

    internal static int ParseIntOrDefault(string text,int defaultValue) {
        // Trims before parsing, so " 12 " gives 12, while null, empty or non-numeric text gives
        // the default.
        return int.TryParse((text??string.Empty).Trim(),out var value) ? value : defaultValue;
    }

    /// <summary>
    /// Logs exceptions.
    /// </summary>
    /// <param name="text">Text associated with exception.</param>
    /// <param name="e">Exception instance.</param>
    private void OnException(string text,Exception e) {
        ErrorLog?.Invoke(text,e);
    }
    #endregion
}
