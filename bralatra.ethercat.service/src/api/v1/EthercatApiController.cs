/*
 * Provides REST endpoints for bus and slave information and for starting and stopping the master,
 * plus a WebSocket for live data. `SendProcessData`, driven by the service timer, sends every open
 * `EthercatWebSocket` a `pdo` message and a `state` message, then that socket's own subscribed
 * SDOs. Clients add or remove subscriptions by slave and index, and write single SDO values
 * through `sdowrite`. All socket messages use the `{"event":...,"value":...}` envelope built by
 * the `Message` overloads.
 */
using System;
using System.Collections.Generic;

using bralatra.http;
using bralatra.http.api;
using bralatra.http.api.attributes;
using bralatra.http.websocket;
using bralatra.type;
using bralatra.json;
using bralatra.application;
using System.Linq;
using bralatra.logging;

using System.Runtime.CompilerServices;
using bralatra.json.mapping;

namespace bralatra.ethercat.service.api.v1
{
    public class EthercatApiController : WebApiController
    {
        EthercatService EthercatService;

        

        /// <summary>
        /// Read through the service on every access, so the controller always uses the master that
        /// `EthercatService.Initialize` created.
        /// </summary>
        ECMaster ECMaster => EthercatService.ECMaster;

        public EthercatApiController(EthercatService ethercatService)
        {
            EthercatService = ethercatService;
        }

        [GET("/slaves")]
        public int GetSlaveCount()
        {
            return ECMaster.CountSlaves;
        }

        /// <summary>
        /// When the slave is not found, the response is 204 No Content with no body. Otherwise it
        /// is a list with slave, index, data type, object code and name for each descriptor.
        /// </summary>
        [GET("/slaves/:slave_id/sdo")]
        public HttpResponse GetServiceDescriptors(ushort slave_id)
        {
            if (ECMaster.GetSlave(slave_id,out ECSlave slave))
            {
                JSONArray sdoDescriptors = new JSONArray();
                foreach (SDODescriptor sdoDescriptor in slave.GetSDODescriptors())
                {
                    sdoDescriptors.Add(new JSONObject()
                        .Add("slave", sdoDescriptor.SlaveId)
                        .Add("index", sdoDescriptor.Index)
                        .Add("datatype", sdoDescriptor.DataType.ToString())
                        .Add("objectcode", sdoDescriptor.ObjectCode.ToString())
                        .Add("name", sdoDescriptor.Name));
                }
                return HttpResponse.OK().Content( sdoDescriptors );
            }
            else
            {
                return HttpResponse.NoContent();
            }
        }

        [GET("/slaves/:slave/state")]
        public HttpResponse GetEthercatState(int slave)
        {
            // The slave number is passed straight through, and the body is the state's text form.
            return HttpResponse.OK().Content(
                ECMaster.ReadSlaveState(slave).ToString());
        }



        [GET("/master/state")]
        public HttpResponse GetFullState()
        {
            JSONArray slavesState = new JSONArray();
            // Slave ids are 1-based and the bound is inclusive. With three slaves the ids are 1, 2
            // and 3; with none, `slaves` is an empty array.
            for( int i = 1; i <= ECMaster.CountSlaves; i++)
            {
                slavesState.Add(new JSONObject()
                    .Add("id", new JSONNumber(i))
                    .Add("state", new JSONString(ECMaster.ReadSlaveState(i).ToString())));
            }

            // The body is `{"bus_state":...,"slaves":[{"id":1,"state":...},...]}`.
            JSONObject jsonState = new JSONObject()
                .Add("bus_state", new JSONString(ECMaster.EthercatState.ToString()))
                .Add("slaves", slavesState);
            return HttpResponse.OK().Content(jsonState);
        }

        [GET("/master/pdomap")]
        public PDO[] GetPDOMap( )
        {
            return ECMaster.GetPDOMap();
        }

        [POST("/master/action")]
        public HttpResponse PostMasterAction(string action)
        {
            // Matching is exact. A null action goes to `default`.
            switch (action)
            {
                case "stop":
                    ECMaster.Stop();
                    return HttpResponse.NoContent();
                case "start":
                    ECMaster.Start();
                    return HttpResponse.NoContent();
                default:
                    // Example: `restart` gives 400 with the body "restart is no valid action".
                    return HttpResponse.BadRequest().Content(string.Format("{0} is no valid action", action));
            }
        }


        [GET("/socket")]
        HttpResponse OpenWebSocket(HttpRequest httpRequest)
        {
            // Each request creates a new socket bound to the service. The socket joins the
            // broadcast list only once it reports `OPEN`.
            return new EthercatWebSocket(EthercatService);
        }
    }


    public class EthercatWebSocket : WebSocketResponse
    {

        /// <summary>
        /// Uses the same overlap guard as the controller socket. An overlapping call returns at
        /// once while a broadcast is still running.
        /// </summary>
        public static void SendProcessData( ECMaster ecMaster )
        {
            lock (activeWebSockets)
            {
                if (broadcastActive) return;
                broadcastActive = true;
            }
            try
            {
                JSONArray jsonPDOs = new JSONArray();
                foreach (PDO pdo in ecMaster.GetPDOMap())
                {
                    // Each PDO's value is serialized by the mapper. Only results that are JSON
                    // objects are kept, and each gets a `Value` read through `GetValue`; other
                    // results are dropped.
                    if (JSONMapper.DefaultMapper.Serialize(pdo.SDOValue, out JSONValue pdoValue))
                    {
                        if (pdoValue is JSONObject pdoJSONValue)
                        {
                            pdoJSONValue.Add("Value", pdo.SDOValue.GetValue());
                            jsonPDOs.Add(pdoJSONValue);
                        }
                    }
                }
                // Calls the `JSONValue` overload, because `JSONArray` is a closer match than
                // `object`; no second serialization happens here.
                string pdoMessage = Message("pdo", jsonPDOs).ToString();
                JSONArray jsonStates = new JSONArray();
                for (int i = 1; i <= ecMaster.CountSlaves; i++)
                {
                    jsonStates.Add(new JSONObject()
                        .Add("id", new JSONNumber(i))
                        .Add("state", new JSONString(ecMaster.ReadSlaveState(i).ToString())));
                }

                // This message uses the key `state` where the REST endpoint uses `bus_state`, and
                // the same 1-based slave list.
                string stateMessage = Message(
                    "state",
                    new JSONObject()
                    .Add("state", ecMaster.EthercatState.ToString())
                    .Add("slaves", jsonStates)).ToString();
                EthercatWebSocket[] curActiveWebSockets;
                lock (activeWebSockets)
                {
                    // A snapshot, so the sends below run without holding the list lock.
                    curActiveWebSockets = activeWebSockets.ToArray();
                }
                foreach (EthercatWebSocket webSocket in curActiveWebSockets)
                {
                    // Sockets that are no longer open are removed here as well, not only in
                    // `StateChanged`.
                    if (webSocket.State!= WebSocketState.OPEN)
                    {
                        lock (activeWebSockets)
                        {
                            activeWebSockets.Remove(webSocket);
                        }
                        continue;
                    }

                    // Order per socket: the shared `pdo` string, the shared `state` string, then
                    // that socket's own `sdo` message.
                    webSocket.Send(pdoMessage);
                    webSocket.Send(stateMessage);

                    webSocket.SendSubscribedSDOs();
                }
             }
            catch (Exception e)
            {
                // Errors are logged here, including any that `SendSubscribedSDOs` throws for one
                // socket. In that case the rest of that pass is skipped.
                Logging.Log(e);
            }
            finally
            {
                // Cleared in `finally`, so the next tick can broadcast even after a failure.
                broadcastActive = false;
            }
            
        }


        /// <summary>
        /// Example: `Message("pdo", arr)` gives `{"event":"pdo","value":[...]}`. The `id` overloads
        /// append `"id"` after these two keys.
        /// </summary>
        public static JSONObject Message(  string eventName, JSONValue value)
        {
            return new JSONObject()
                .Add("event", eventName)
                .Add("value", value);
        }

        public static JSONObject Message(long id, string eventName, JSONValue value)
        {
            return Message(eventName, value)
                .Add("id", id);
        }

        public static JSONObject Message(string eventName, object value)
        {
            // Values that the mapper cannot serialize raise `NotSupportedException` and do not
            // produce a message.
            if (JSONMapper.DefaultMapper.Serialize(value, out JSONValue jValue))
            {
                return Message(eventName, jValue);
            }
            else throw new NotSupportedException("the value {0} could not be serialized");
        }

        public static JSONObject Message( long id, string eventName, object value)
        {
            return Message(eventName, value)
                .Add("id", id);
        }


        /// <summary>
        /// Guarded by the lock on `activeWebSockets`.
        /// </summary>
        static bool broadcastActive;
        static List<EthercatWebSocket> activeWebSockets = new List<EthercatWebSocket>();



        /// <summary>
        /// Per-socket subscriptions, locked on the set itself. Duplicates collapse according to
        /// `SDODescriptor` equality.
        /// </summary>
        HashSet<SDODescriptor> subscribedSDOs = new HashSet<SDODescriptor>();


        EthercatService EthercatService;

        public EthercatWebSocket(EthercatService ethercatService)
        {
            EthercatService = ethercatService;
            OnWebSocketStateChanged += StateChanged;
        }

        void StateChanged(WebSocketResponse sender, WebSocketState newState)
        {
            if (newState == WebSocketState.OPEN)
            {


                Logging.Log(LogLevel.DEBUG, "EthercatWebSocket -> active");
                lock (activeWebSockets)
                {
                    activeWebSockets.Add(this);
                }

            }
            else
            {
                Logging.Log(LogLevel.DEBUG, "EthercatWebSocket -> inactive");
                lock (activeWebSockets)
                {
                    activeWebSockets.Remove(this);
                }
            }
        }


        public override void Received(string textMessage)
        {
            base.Received(textMessage);

            // Non-object text and unknown event names are ignored. `base.Received` runs first in
            // every case.
            if (JSONParser.Parse(textMessage) is JSONObject message)
            {


                string eventName = message["event"].ToNative().ToString();
                switch (eventName)
                {
                    case "subscribe":
                        {
                            // The value must deserialize to an array of `SDOAddr`, or the
                            // subscribe event is ignored.
                            if (JSONMapper.DefaultMapper.Deserialize(message["value"], out SDOAddr[] addresses))
                            {
                                Subscribe(addresses);
                            }
                        }
                        break;
                    case "unsubscribe":
                        {
                            if (JSONMapper.DefaultMapper.Deserialize(message["value"], out SDOAddr[] addresses))
                            {
                                Unsubscribe(addresses);
                            }
                        }
                        break;
                    case "action":
                        {

                        }
                        break;
                    case "sdowrite":
                        {
                            if (message["value"] is JSONObject msgValue)
                            {
                                // `Slave`, `Index` and `SubIndex` are converted to `ushort`,
                                // `ushort` and `byte`. `Value` is passed to `SetValue` as its
                                // native JSON value.
                                ushort slave = Cast.To<ushort>(msgValue["Slave"].ToNative());
                                ushort index = Cast.To<ushort>(msgValue["Index"].ToNative());
                                byte subIndex = Cast.To<byte>(msgValue["SubIndex"].ToNative());
                                object value = msgValue["Value"].ToNative();

                                if (EthercatService.ECMaster.GetSDOValue(
                                    slave,index,subIndex,out SDOValue sdoValue))
                                {
                                    sdoValue.SetValue(value);
                                }
                                else
                                {
                                    // The address is logged as slave, hex index and subindex.
                                    // Slave 1, index 0x6040, subindex 0 appears as `1:6040.0`.
                                    Logging.Log(LogLevel.DEBUG, "EthercatWebSocket: event sdowrite: could not find SDOValue {0}:{1:X4}.{2}", slave, index, subIndex);
                                }
                            }
                        }
                        break;
                }
            }
        }




        /// <summary>
        /// Only `Slave` and `Index` of each address are used, so a subscription covers the whole
        /// object with all its subindexes. Unknown slaves or indexes are skipped without a message.
        /// </summary>
        public void Subscribe(IEnumerable<SDOAddr> addresses)
        {
            SDODescriptor sdoDescriptor = default;
            lock (subscribedSDOs)
            {
                foreach (SDOAddr addr in addresses)
                {
                    if (EthercatService.ECMaster.GetSlave(addr.Slave, out ECSlave slave) )
                    {
                        if (slave.GetDescriptor(addr.Index, out sdoDescriptor) )
                        {
                            subscribedSDOs.Add(sdoDescriptor);
                            Logging.Log("EthercatWebSocket: subscribed: {0}", addr);
                        }
                    }
                }
            }
            // Logged after the lock is released. The count is the total for this socket, not the
            // number just added.
            Logging.Log("EthercatWebSocket: subscribed now: {0}", subscribedSDOs.Count);
        }


        /// <summary>
        /// Addresses resolve the same way as in `Subscribe`. Removing an entry that was never
        /// subscribed does nothing.
        /// </summary>
        public void Unsubscribe(IEnumerable<SDOAddr> addresses)
        {
            SDODescriptor sdoDescriptor = default;
            lock (subscribedSDOs)
            {
                foreach (SDOAddr addr in addresses)
                {
                    if (EthercatService.ECMaster.GetSlave(addr.Slave, out ECSlave slave) &&
                       slave.GetDescriptor(addr.Index, out sdoDescriptor) )
                    {
                        subscribedSDOs.Remove(sdoDescriptor);
                        Logging.Log("EthercatWebSocket: unsubscribed: {0}", addr);
                    }
                }
            }
            Logging.Log("EthercatWebSocket: subscribed now: {0}", subscribedSDOs.Count);
        }

        /// <summary>
        /// Builds one `sdo` message for this socket. It holds an array of serialized descriptors,
        /// each with a `Values` array of its serialized subindex values.
        /// </summary>
        public void SendSubscribedSDOs()
        {
            byte[] raw = null;
            object nativeValue = null;
            JSONArray jsSDODescriptors = new JSONArray();
            lock (subscribedSDOs)
            {
                
                foreach (SDODescriptor sdoDescriptor in subscribedSDOs)
                {
                    if ( 
                        JSONMapper.DefaultMapper.Serialize(sdoDescriptor, out JSONValue jvSDODescriptor) &&
                        jvSDODescriptor is JSONObject jsSDODescriptor)
                    {
                        jsSDODescriptors.Add(jsSDODescriptor);

                        JSONArray jsSDOValues = new JSONArray();
                        jsSDODescriptor["Values"] = jsSDOValues;

                        // Starts at 0, so at first only subindex 0 gets a value. If the descriptor
                        // has subindexes and subindex 0 comes first, its first raw byte sets the
                        // limit. Example: raw `[3]` lets subindexes 1 to 3 carry `Value`, and
                        // subindex 4 onward is sent without it.
                        byte maxSubIndex = 0;

                        foreach (SDOValue sdoValue in sdoDescriptor.GetValues())
                        {
                            if ( JSONMapper.DefaultMapper.Serialize(sdoValue, out JSONValue jvSDOValue) &&
                                jvSDOValue is JSONObject jsSDOValue)
                            {
                                try
                                {
                                    if (sdoValue.SubIndex <= maxSubIndex)
                                    {
                                        if (sdoValue.GetRawValue(out raw))
                                        {
                                            // Raw EtherCAT bytes are converted to a native value
                                            // according to the SDO's data type.
                                            ECDataTypeConverter.FromEthercat(sdoValue.DataType, raw, out nativeValue);
                                            jsSDOValue.Add("Value", nativeValue);
                                            if (sdoDescriptor.MaxSubIndex > 0 && sdoValue.SubIndex == 0)
                                                maxSubIndex = raw[0];
                                        }
                                    }
                                }
                                catch ( System.IO.IOException )
                                {
                                    // A read that fails with `IOException` is shown as `"-"`.
                                    // Other exceptions propagate to the caller.
                                    jsSDOValue.Add("Value", "-");
                                }
                                // Every serialized value is added, with or without `Value`, so
                                // clients still see entries above the limit.
                                jsSDOValues.Add(jvSDOValue);
                            }
                        }
                    }
                }
            }
            // Sent on every call, even with no subscriptions, in which case the value is an empty
            // array.
            JSONObject message = Message("sdo", jsSDODescriptors);
            Send(message.ToString());
        }
    }
}
