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
  /// This serialization binder simply looks at the type or assemly that the Unity compiler won't read
  /// And if so, it arbitrarily changes those types to the Culture=Neutral type that Mono deserializes
  /// with ease - or at least it should.
  /// </summary>
  public class QuaroLiaDLLBinder : SerializationBinder
  {
    /// <summary>
    /// Maps the two List types the NetStandard side writes, whose generic argument names its own
    /// assembly, straight to local types; every other name is resolved by name plus assembly.
    /// </summary>
    public override Type BindToType(string assemblyName, string typeName)
    {
      Type typeToDeserialize = null;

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
        // Type.GetType returns null when the type cannot be found.
        typeToDeserialize = Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));
      }

      return typeToDeserialize;
    }

    /// <summary>
    /// Types from an assembly whose name starts with "QuaroLia" are written under the NetStandard
    /// assembly name, so the other side's binder can map them back.
    /// </summary>
    public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
    {
      // In this case we are always using the current assembly
      assemblyName = serializedType.Assembly.FullName;
      typeName = serializedType.FullName;
      // The prefix check also matches QuaroLiaNetStandard itself.
      if (serializedType.Assembly.FullName.StartsWith("QuaroLia"))
      {
        assemblyName = "QuaroLiaNetStandard, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null";
      }
    }
  }
}
