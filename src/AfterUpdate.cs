/*
 * Enumeration with two named choices: shutting down or rebooting the PC.
 */
using System.Xml.Serialization;

namespace SmartwallLauncher
{
    enum AfterUpdate
    {
        SHUTDOWN_PC,
        REBOOT_PC
    }
}
