using System;

namespace vc.cppcli.attributes.l
{
  /// <summary>
  ///   When associated to an assembly, this attribute link together with
  ///   <see cref="CppInlineNamespaceAttribute"/> will allow the cppcli
  ///   importer to combine in C++ all the referenced namespaces with the
  ///   current assembly.
  /// </summary>
  /// <remarks>
  ///   Since in C++/CLI it is not possible to define <c>inline namespace</c>,
  ///   in the C++ component the combination of parent &amp; children namespaces
  ///   is not replicated (whereas would be in assembly).<br/>
  ///   Instead, this attribute must be defined on files (e.g. <c>AssemblyInfo.cs</c>)
  ///   that contains and merge all the <see cref="CppInlineNamespaceAttribute"/>.<br/>
  ///   Since it is not possible to apply an attribute to namespace in .NET,
  ///   simply place this attribute on assembly.
  /// </remarks>
  /// <seealso cref="CppInlineNamespaceAttribute"/>
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  internal class CppInlineNamespaceAttribute : Attribute
  {
    /// <summary>
    /// The namespace survives only as a constructor argument in the assembly metadata, so a reader
    /// must get it through CustomAttributeData. It must be a compile-time constant, and each
    /// repeated use adds one entry.
    /// </summary>
    public CppInlineNamespaceAttribute(string ns)
    {
    }
  }
}
