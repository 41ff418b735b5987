/*
 * Declares attribute types that attach data-path metadata to code: the outer attribute holds a
 * prefix string, and each nested attribute records a type, a source path, a depth setting or only
 * a hide marker.
 */
using System;
using App.Text;

namespace LORVIBEX.UI.AutoComplete
{
  public class DataPaths : System.Attribute
  {
    /// <summary>
    /// The string-table default stays only when the parameterless constructor is used; the other
    /// constructor always overwrites it, even with null.
    /// </summary>
    public string prefix = StringTable.GetString38();

    public DataPaths() { }

    public DataPaths(string prefix)
    {
      this.prefix = prefix;
    }

    public class ValueAttribute : System.Attribute
    {
      public Type type;
      public ValueAttribute(Type type)
      {
        this.type = type;
      }
    }
    public class ExpandAttribute : System.Attribute
    {
      public Type type;
      public int maxDepth;
      public bool recursiveCollection;
      public ExpandAttribute(Type type, bool recursiveCollection = false, int maxDepth = -1)
      {
        this.type = type;
        this.recursiveCollection = recursiveCollection;
        this.maxDepth = maxDepth;
      }
    }

    public class SoAliasAttribute : System.Attribute
    {
      public Type type;
      public SoAliasAttribute(Type serverObjectType)
      {
        this.type = serverObjectType;
      }
    }
    public class LinkAttribute : System.Attribute
    {
      public string source;
      public LinkAttribute(string source)
      {
        this.source = source;
      }
    }

    public class ItemAttribute : System.Attribute
    {
      public string source;
      public ItemAttribute(string source)
      {
        this.source = source;
      }
    }

    public class FieldAttribute : System.Attribute
    {
      public string source;

      public FieldAttribute(string pathToExpandedObject, string nameofField)
      {
        // Joins the two arguments with the separator from GetString0, the same separator Props
        // appends to its map keys.
        this.source = pathToExpandedObject + StringTable.GetString0() + nameofField;
      }
    }

    public class HideAttribute : System.Attribute
    {
      public HideAttribute() { }
    }

  }
}
