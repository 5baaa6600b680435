/*
 * Receives legacy PelbeTec.Configs data through PelbeTecBinder; BinaryFormatter fills _Values by
 * field name.
 */
using System;
using System.Collections.Generic;

namespace PelbeTec.Migrator
{
    [Serializable]
    public class Configs
    {
        private Dictionary<string, string> _Values = new Dictionary<string, string>();

        public Dictionary<string, string> Values => _Values;
    }
}
