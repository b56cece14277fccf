/*
 * Adds and removes gateway entries in the hosts file whose location comes from the HostsFilePath
 * app setting. Both methods clear the file's read-only attribute for the write and then put back
 * the state it had before. A file that was read-only is therefore read-only again afterwards.
 */
using AldeLix.Services.Singletones.SettingsService;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace AldeLix.DraroLio.Util
{
    /// <summary>
    ///     Handles the changing of the host file and the communication to the gateway
    /// </summary>
    internal class HostChange
    {
        /// <summary>
        /// Function that adds a new hostname and address which overrides the default hosts file by appending it on top.
        /// </summary>
        /// <param name="hostname">The new hostname</param>
        /// <param name="address">The new IP of that host</param>
        public static void AppendGatewayToHostsFile(string hostname, string address)
        {
            string filePath = ConfigurationManager.AppSettings.Get("HostsFilePath");

            FileInfo fileInfo = new FileInfo(filePath);
            bool oldState = fileInfo.IsReadOnly;
            fileInfo.IsReadOnly = false;

            using (StreamWriter sw = File.AppendText(filePath))
            {
                // The string you want to write to the hosts file
                string line = "\n" + address + "\t" + hostname;
                sw.WriteLine(line);
            }

            fileInfo.IsReadOnly = oldState;
        }

        /// <summary>
        /// Removes a hostname and the respective IP-address from the hosts file 
        /// </summary>
        /// <param name="hostname">The hostname that has to be removed, along with its IP</param>
        public static void RemoveGatewayFromHostsFile(string hostname)
        {
            string filePath = ConfigurationManager.AppSettings.Get("HostsFilePath");
        
            FileInfo fileInfo = new FileInfo(filePath);
            bool oldState = fileInfo.IsReadOnly;
            fileInfo.IsReadOnly = false;

            string[] hosts = File.ReadAllLines(filePath);
            var newHosts = hosts
                .Select(line => new { Line = line, Words = line.Split(new char[] { }, StringSplitOptions.RemoveEmptyEntries) })
                .Where(lineInfo => lineInfo.Words.Count() < 2 || lineInfo.Words[1] != hostname)
                .Select(lineInfo => lineInfo.Line);

            File.WriteAllLines(filePath, newHosts);
            fileInfo.IsReadOnly = oldState;
        }
    }
}
