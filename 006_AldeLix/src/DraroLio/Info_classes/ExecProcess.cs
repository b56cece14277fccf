/*
 * Pairs a Process with a SendToScreen flag, which is true unless the constructor's second argument
 * says otherwise.
 */
using System.Diagnostics;

namespace AldeLix.DraroLio.Info_classes
{
    public class ExecProcess
    {
        public ExecProcess(Process proc, bool sendToScreen = true)
        {
            Process = proc;
            SendToScreen = sendToScreen;
        }
        public Process Process { get; set; }
        public bool SendToScreen { get; set; }
    }
}
