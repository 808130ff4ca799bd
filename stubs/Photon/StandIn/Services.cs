// Part of the Photon stand-in: its install into the host's commands, "chat" (the simulated remote chat users) and "voice" (a remote player's voice transmission), and the stand-in's microphones.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Chat;
using UnityEngine;
using UnityEngine.StandIn;

namespace Photon.StandIn
{
    public static class Services
    {
        /// <summary>The microphones the device enumerators list.</summary>
        public static readonly List<string> Microphones = new List<string> { "Microphone" };

        /// <summary>The remote players who transmit their voice now.</summary>
        public static readonly HashSet<string> Transmitting = new HashSet<string>();

        /// <summary>
        /// Adds the host's "chat" and "voice" commands and starts the chat service afresh; the host
        /// and the tests call it once at start (again for each test).
        /// </summary>
        public static void Install()
        {
            ChatService.Reset();
            Transmitting.Clear();
            Microphones.Clear();
            Microphones.Add("Microphone");
            Commands.Extra["chat"] = Chat;
            Commands.Extra["voice"] = Voice;
        }

        // chat NAME CHANNEL TEXT | chat NAME @USER TEXT | chat join NAME CHANNEL | chat leave NAME [CHANNEL]
        static void Chat(List<string> args)
        {
            const string usage = "chat NAME CHANNEL TEXT | chat NAME @USER TEXT | chat join NAME CHANNEL | chat leave NAME [CHANNEL]";
            if (args.Count >= 1 && args[0] == "join")
            {
                if (args.Count != 3) throw new ArgumentException(usage);
                ChatService.RemoteSubscribe(Values.Unquote(args[1]), Values.Unquote(args[2]));
                return;
            }
            if (args.Count >= 1 && args[0] == "leave")
            {
                if (args.Count < 2 || args.Count > 3) throw new ArgumentException(usage);
                ChatService.RemoteUnsubscribe(Values.Unquote(args[1]), args.Count == 3 ? Values.Unquote(args[2]) : null);
                return;
            }
            if (args.Count < 3) throw new ArgumentException(usage);
            string user = Values.Unquote(args[0]);
            string target = Values.Unquote(args[1]);
            string text = args.Count == 3 ? Values.Unquote(args[2]) : string.Join(" ", args.Skip(2));
            if (target.StartsWith("@"))
            {
                if (!ChatService.RemotePrivate(user, target.Substring(1), text))
                {
                    throw new ArgumentException("no chat client of user '" + target.Substring(1) + "' is connected");
                }
            }
            else
            {
                ChatService.RemotePublish(user, target, text);
            }
        }

        // voice NAME on|off
        static void Voice(List<string> args)
        {
            if (args.Count != 2 || (args[1] != "on" && args[1] != "off")) throw new ArgumentException("voice NAME on|off");
            string name = Values.Unquote(args[0]);
            if (args[1] == "on") Transmitting.Add(name);
            else Transmitting.Remove(name);
            Debug.Log("[Voice] " + name + (args[1] == "on" ? " transmits" : " stops transmitting"));
        }
    }
}
