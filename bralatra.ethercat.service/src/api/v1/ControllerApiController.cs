/*
 * Serves a WebSocket at `/sockets/controller` that reports the controller state and lets clients
 * change it. Sockets join a shared static list when they open and leave it on any other state.
 * `SendUpdates`, driven by the service timer, builds one update message and sends it to every open
 * socket bound to the same controller. `Received` handles `set` and `action` messages. It checks
 * names against allow-lists, then uses reflection on the controller, or on a drive chosen by
 * index.
 */
using System;
using System.Collections.Generic;

using bralatra.ethercat.controller;
using bralatra.http;
using bralatra.http.api;
using bralatra.http.api.attributes;
using bralatra.http.websocket;
using System.Linq;
using bralatra.json;
using System.Reflection;
using bralatra.json.mapping;
using bralatra.type;
using bralatra.logging;

namespace bralatra.ethercat.service.api.v1
{
    public class ControllerApiController : WebApiController
    {
        Controller Controller;


        public ControllerApiController(Controller controller)
        {
            Controller = controller;
        }

        [GET("/sockets/controller")]
        public HttpResponse GetControllerSocket()
        {
            // Each request gets a new socket bound to this controller.
            return new ControllerWebSocket(Controller);
        }

    }



    public class ControllerWebSocket : WebSocketResponse
    {
        /// <summary>
        /// Shared by all instances and locked on itself. The same lock also guards the check and
        /// set of `sendingUpdates`.
        /// </summary>
        static List<ControllerWebSocket> webSockets = new List<ControllerWebSocket>();

        /// <summary>
        /// Set while a broadcast is running. An overlapping timer tick returns at once instead of
        /// building a second update.
        /// </summary>
        static bool sendingUpdates;

        /// <summary>
        /// What a client may set and call: the settings that the update shows, and the commands
        /// of the controller and the drives. Other members are refused.
        /// </summary>
        static readonly HashSet<string> settableProperties = new HashSet<string> { "DisableRemoteWatchdog", "IgnoreRemoteInterface", "DriveMode", "TargetValue" };
        /// <summary>
        /// Lookups use the default case-sensitive comparer. The same names apply whether the target
        /// is the controller or a drive.
        /// </summary>
        static readonly HashSet<string> callableMethods = new HashSet<string> { "EnableDrives", "DisableDrives", "ClearFaults",
            "Power", "PowerOn", "PowerOff", "Enable", "EnableDrive", "DisableDrive", "ClearFault", "SetDriveModePosition", "SetDriveModeSpeed", "SetDriveModeTorque" };

        Controller Controller;


        public static void SendUpdates( Controller controller)
        {
            lock (webSockets)
            {
                // The test and the set happen under one lock, so only one concurrent caller
                // proceeds.
                if (sendingUpdates) return;
                sendingUpdates = true;
            }
            try
            {
                JSONArray driveControllerArray = new JSONArray();
                foreach (var driveController in controller.ECMaster.DriveControllers)
                {
                    // One object per drive controller. Enum values are sent as their names through
                    // `ToString`.
                    JSONObject driveControllerObject = new JSONObject()
                        .Add("DriveState", driveController.DriveState.ToString())
                        .Add("OEMState", driveController.OEMDriveState)
                        .Add("DriveMode", driveController.DriveMode.ToString())
                        .Add("TargetValue", driveController.TargetValue)
                        .Add("ActualSpeed", driveController.ActualSpeed)
                        .Add("ActualTorque", driveController.ActualTorque)
                        .Add("ActualLoad", driveController.ActualLoad);
                    driveControllerArray.Add(driveControllerObject);
                }

                JSONObject controllerData = new JSONObject()
                    .Add("State", controller.ControllerState.ToString())
                    .Add("Drives", driveControllerArray)
                    .Add("CycleCounter", controller.CycleCounter)
                    .Add("DisableRemoteWatchdog", controller.DisableRemoteWatchdog)
                    .Add("IgnoreRemoteInterface", controller.IgnoreRemoteInterface);


                // The update is serialized once, as `{"event":"update","value":{...}}`, and the
                // same string goes to every matching socket.
                string controllerDataMessage = new JSONObject()
                    .Add("event", "update")
                    .Add("value", controllerData)
                    .ToString();
                
                
                ControllerWebSocket[] activeWebSockets;
                lock (webSockets)
                {
                    // Taking a snapshot under the lock lets sends run outside it, while sockets
                    // opening or closing can still change the list.
                    activeWebSockets = webSockets.ToArray();
                }

                foreach (ControllerWebSocket webSocket in activeWebSockets)
                {
                    // Sockets bound to a different controller are skipped, so each socket gets
                    // updates only from its own controller.
                    if (webSocket.Controller.Equals(controller))
                    {
                        // Sockets that are no longer open stay in the list until their
                        // state-change handler removes them; they are simply not sent to.
                        if (webSocket.State == WebSocketState.OPEN)
                        {
                            webSocket.Send(controllerDataMessage);
                        }
                    }
                }

            }
            catch( Exception e)
            {
                // Errors are logged and swallowed, so the next timer tick tries again.
                Logging.Log(e);
            }
            finally
            {
                // Cleared in `finally`, so a failed broadcast does not block later ones.
                sendingUpdates = false;
            }
        }

        public ControllerWebSocket(Controller controller)
        {
            Controller = controller;
            // Membership follows the state: `OPEN` adds the socket and any other state removes it.
            // `List.Remove` on a socket that is not in the list does nothing.
            OnWebSocketStateChanged += (webSocket, newState) =>
            {
                if (newState == WebSocketState.OPEN)
                {
                    lock (webSockets)
                    {
                        webSockets.Add(this);
                    }
                }
                else
                {
                    lock (webSockets)
                    {
                        webSockets.Remove(this);
                    }
                }
            };
        }

        public override void Received(string textMessage)
        {
            base.Received(textMessage);
            // Text that does not parse to a JSON object is ignored. So are messages whose `value`
            // is not an object, and events other than `set` and `action`.
            if (JSONParser.Parse(textMessage) is JSONObject json)
            {
                string eventName = json["event"].ToNative().ToString();

                if (json["value"] is JSONObject value)
                {
                    if (eventName =="set")
                    {
                        string propertyName = value["name"].ToNative().ToString();
                        // The allow-list check runs before any reflection, so names outside it
                        // never reach `GetProperty`.
                        if (!settableProperties.Contains(propertyName))
                        {
                            Logging.Log(LogLevel.WARN, "ControllerWebSocket: {0} may not be set", propertyName);
                            return;
                        }
                        object valueObj = value["value"].ToNative();
                        object target = Controller;
                        // The optional `drive` key picks a drive controller by index in place of
                        // the controller itself.
                        if (value.ContainsKey("drive"))
                        {
                            target = Controller.ECMaster.DriveControllers[(long)value["drive"].ToNative()];
                        }
                        // Example:
                        // `{"event":"set","value":{"name":"TargetValue","drive":0,"value":100}}`
                        // looks up `TargetValue` on drive 0 and converts 100 to that property's
                        // type before setting it.
                        PropertyInfo pi = target.GetType().GetProperty(propertyName);
                        
                        pi.SetValue(target, Cast.To(valueObj, pi.PropertyType ));
                        return;
                    }
                    else if (eventName == "action")
                    {
                        string methodName = value["method"].ToNative().ToString();
                        if (!callableMethods.Contains(methodName))
                        {
                            Logging.Log(LogLevel.WARN, "ControllerWebSocket: {0} may not be called", methodName);
                            return;
                        }
                        // `arguments` is deserialized to an object array. Each element is then
                        // converted to the type of the parameter at the same position.
                        JSONMapper.DefaultMapper.Deserialize(value["arguments"], out object[] args);
                        object target = Controller;
                        if (value.ContainsKey("drive"))
                        {
                            target = Controller.ECMaster.DriveControllers[(long)value["drive"].ToNative()];
                        }
                        // The method is looked up by name on the target's runtime type and invoked
                        // with the converted arguments.
                        MethodInfo mi = target.GetType().GetMethod(methodName);
                        ParameterInfo[] parameters = mi.GetParameters();
                        mi.Invoke(target, args.Select((arg, i) => Cast.To(arg, parameters[i].ParameterType)).ToArray());
                        return;
                    }
                }
            }
        }

    }
}
