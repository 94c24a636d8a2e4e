/*
 * Plain data carrier for an action: a type, a command and string parameters.
 */
using System.Collections.Generic;

namespace SYRETOR
{
    public sealed class IntegrationAction
    {
        public string Type { get; set; } = "";
        public string Command { get; set; } = "";
        public Dictionary<string, string> Parameters { get; set; } = new();
    }
}
