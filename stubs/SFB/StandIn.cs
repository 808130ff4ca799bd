// Part of the SFB stand-in: the host's "dialog" command, which sets what the next file dialogs answer.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace SFB.StandIn
{
    public static class Dialogs
    {
        /// <summary>Adds the host's "dialog" command: `dialog open PATH...` (none: cancelled), `dialog save PATH`.</summary>
        public static void Install()
        {
            StandaloneFileBrowser.OpenFilePanelAnswer = null;
            StandaloneFileBrowser.SaveFilePanelAnswer = null;
            Commands.Extra["dialog"] = Dialog;
        }

        static void Dialog(List<string> args)
        {
            if (args.Count >= 1 && args[0] == "open") StandaloneFileBrowser.OpenFilePanelAnswer = args.Skip(1).Select(Values.Unquote).ToArray();
            else if (args.Count == 2 && args[0] == "save") StandaloneFileBrowser.SaveFilePanelAnswer = Values.Unquote(args[1]);
            else throw new ArgumentException("dialog open PATH... | dialog save PATH");
        }
    }
}
