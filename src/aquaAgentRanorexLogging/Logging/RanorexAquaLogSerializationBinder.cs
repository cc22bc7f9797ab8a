/*
 * Limits which types may be created when log files are deserialized.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace aqua.ProcessEngine.RanorexLogging {
	public class RanorexAquaLogSerializationBinder : SerializationBinder {
		public override Type BindToType(string assemblyName, string typeName) {
			// Only type names with the RanorexAquaLog prefix (every entry class and the nested
			// AquaLogType enum) or the status enum, from an aquaAgentRanorexLogging assembly, are
			// accepted; any other type throws SerializationException.
			if (assemblyName.StartsWith("aquaAgentRanorexLogging")) {
				if (typeName.StartsWith("aqua.ProcessEngine.RanorexLogging.RanorexAquaLog") ||
				    typeName.Equals("aqua.ProcessEngine.RanorexLogging.LoggerScriptExecutionStatus")) {
					return Assembly.Load(assemblyName).GetType(typeName);
				}
			}
			throw new SerializationException("This type is not allowed: " + assemblyName + " (" + typeName + ")");
		}
	}
}
