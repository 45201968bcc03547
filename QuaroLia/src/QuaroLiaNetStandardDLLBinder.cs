using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaroLia
{
  /// <summary>
  /// This project will eventually run practically unchanged
  /// On a Mono or .net server.
  /// Unity doesn't build with a .net compatible serializer, and
  /// Mono doesn't see local DLLs as cross platform compatible
  /// (ish).
  /// This serialization binder simply looks at the type or assembly that the Unity compiler won't read
  /// And if so, it arbitrarily changes those types to the Culture=Neutral type that Mono deserializes
  /// with ease - or at least it should.
  /// </summary>
  public class QuaroLiaNetStandardDLLBinder : SerializationBinder
  {
    /// <summary>
    /// Mirror of QuaroLiaDLLBinder: names from the NetStandard and UnityEngineNetStandard
    /// assemblies are read back as QuaroLia.
    /// </summary>
    public override Type BindToType(string assemblyName, string typeName)
    {
      Type typeToDeserialize = null;

      // Both rewrites run before the List checks, yet those checks still match the original
      // NetStandard type strings.
      if (assemblyName == "UnityEngineNetStandard, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null")
      {
        assemblyName = "QuaroLia, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null";
      }

      if (assemblyName == "QuaroLiaNetStandard, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null")
      {
        assemblyName = "QuaroLia, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null";
      }

      if (typeName.Equals(
        "System.Collections.Generic.List`1[[QuaroLia.Span, QuaroLiaNetStandard, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null]]"))
      {
        typeToDeserialize = typeof(List<Span>);
      }
      else if (typeName.Equals(
        "System.Collections.Generic.List`1[[QuaroLia.AITrackPoint, QuaroLiaNetStandard, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null]]"))
      {
        typeToDeserialize = typeof(List<AITrackPoint>);
      }
      else
      {
        typeToDeserialize = Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));
      }

      return typeToDeserialize;
    }

    public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
    {
      // In this case we are always using the current assembly
      assemblyName = serializedType.Assembly.FullName;
      typeName = serializedType.FullName;

      // Outgoing names are rewritten to QuaroLia, matching what QuaroLiaDLLBinder expects to read.
      if (serializedType.Assembly.FullName.StartsWith("QuaroLiaNetStandard"))
      {
        assemblyName = "QuaroLia, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null";
      }
    }
  }
}
