/*
 * Defines the LocalServers test collection, which runs with parallelization disabled.
 */
namespace PigeonChat.Tests;

[Xunit.CollectionDefinition("LocalServers", DisableParallelization = true)]
public class LocalServersCollection { }
