/*
 * Creates an ITileAcquisition from a type or its assembly-qualified name; if the new instance is
 * an ITileAcquisitionFactory, the object its Create returns is used instead.
 */
using System;
using RENDARIO.Applications.Tiling.Interfaces;


namespace RENDARIO.Applications.Tiling.Framework
{
    public static class TileAcquisitionEngineFactory
    {
        public static ITileAcquisition CreateTileAcquisitionEngine(string assemblyQualifiedTypeName)
        {
            Type type = Type.GetType(assemblyQualifiedTypeName);
            // Type.GetType returns null instead of throwing when the name can't be resolved, so
            // this check turns that case into an ArgumentException.
            if (type == null)
            {
                throw new ArgumentException(string.Format("Attempt to construct type '{0}' that is not available/loaded",
                                                          assemblyQualifiedTypeName),
                                            assemblyQualifiedTypeName);
            }

            return CreateTileAcquisitionEngine(type);
        }


        public static ITileAcquisition CreateTileAcquisitionEngine(Type type)
        {
            object obj = Activator.CreateInstance(type);
            ITileAcquisitionFactory factory = obj as ITileAcquisitionFactory;
            if (factory != null)
            {
                obj = factory.Create();
            }

            // The cast throws InvalidCastException if the object doesn't implement
            // ITileAcquisition, and a null from Create is returned as null.
            return (ITileAcquisition) obj;
        }
    }
}
