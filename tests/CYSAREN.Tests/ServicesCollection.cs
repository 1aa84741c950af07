using Xunit;

namespace CYSAREN.Tests;

/// <summary>Pruebas que tocan singletons o ficheros de HOME: se ejecutan una tras otra.</summary>
[CollectionDefinition("Services", DisableParallelization = true)]
public sealed class ServicesCollection
{
}
