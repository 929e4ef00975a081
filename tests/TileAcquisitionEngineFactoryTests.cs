/*
 * Tests that the tile acquisition engine factory builds an engine from an assembly-qualified name
 * or a Type, refuses an unresolvable name with an ArgumentException, and returns what a factory
 * type creates rather than the factory itself.
 */
using System;
using RENDARIO.Applications.Tiling.Framework;
using RENDARIO.Applications.Tiling.Interfaces;
using Xunit;

public class TileAcquisitionEngineFactoryTests
{
    [Fact]
    public void AnAssemblyQualifiedNameGivesItsEngineAndAnUnknownOneIsRefused()
    {
        Assert.IsType<ServiceTileAcquisition>(
            TileAcquisitionEngineFactory.CreateTileAcquisitionEngine(typeof(ServiceTileAcquisition).AssemblyQualifiedName));

        string unknown = "No.Such.Engine, NoSuchAssembly";
        ArgumentException error = Assert.Throws<ArgumentException>(() => TileAcquisitionEngineFactory.CreateTileAcquisitionEngine(unknown));
        // The message must include the unresolved name.
        Assert.Contains(unknown, error.Message);
    }

    [Fact]
    public void AFactoryTypeYieldsTheEngineItCreatesAndAnyOtherTypeIsCreatedItself()
    {
        // Assert.Same checks identity, so the factory must return Create's result unchanged.
        Assert.Same(EngineFactory.Engine, TileAcquisitionEngineFactory.CreateTileAcquisitionEngine(typeof(EngineFactory)));
        Assert.IsType<ServiceTileAcquisition>(TileAcquisitionEngineFactory.CreateTileAcquisitionEngine(typeof(ServiceTileAcquisition)));
    }

    public class EngineFactory : ITileAcquisitionFactory
    {
        /// <summary>
        /// Static, so the test can compare against this exact instance.
        /// </summary>
        public static readonly ITileAcquisition Engine = new ServiceTileAcquisition();

        public ITileAcquisition Create()
        {
            return Engine;
        }
    }
}
