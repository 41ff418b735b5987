using System;
using System.Collections.Generic;
using System.Reflection;
using App.Text;

namespace LORVIBEX.Data
{
    /// <summary>
    /// A class that stores information about the nodes in our complex data structure.
    /// </summary>
    public class NodeInfo
    {
        /// <summary>
        /// Gets a value indicating whether this is a link
        /// </summary>
        /// <returns>True if IsLink, false otherwise</returns>
        public bool IsLink {get; private set;}

        /// <summary>
        /// Gets a value indicating whether this has data.
        /// </summary>
        /// <returns>True if has data, false otherwise.</returns>
        public bool HasData {get; private set;}

        /// <summary>
        /// Gets a value indicating whether this node has children.
        /// </summary>
        /// <returns>True if it has children, false otherwise.</returns>
        public bool HasChildren {get; private set;}

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <returns>The name.</returns>
        public string Name {get; private set;}

        /// <summary>
        /// Gets the Path.
        /// </summary>
        /// <returns>The path.</returns>
        public string Path {get; private set;}

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <returns>The value.</returns>
        public string Value {get; private set;}

        /// <summary>
        /// Gets the value type.
        /// </summary>
        /// <returns>The value type.</returns>
        public System.Type ValueType {get; private set;}

        /// <summary>
        /// Gets the link path.
        /// </summary>
        /// <returns>The link path.</returns>
        public string LinkPath {get; private set;}

        /// <summary>
        /// Gets the element id count.
        /// </summary>
        /// <returns>The element id count.</returns>
        public int ElementIdCount {get; private set;}

        /// <summary>
        /// One state and method pair per listener, in the shape EventBus.GetListeners returns. This
        /// stays null when the five-argument constructor is used.
        /// </summary>
        public List<Tuple<object, MethodInfo>> ListenerDetails {get; private set;}
        /// <summary>
        /// Initializes a new instance of the NodeInfo class.
        /// </summary>
        /// <param name="isLink">If set to <c>true</c> is link.</param>
        /// <param name="hasData">If set to <c>true</c> has data.</param>
        /// <param name="hasChildren">If set to <c>true</c> has children.</param>
        /// <param name="name">Name.</param>
        /// <param name="path">Path.</param>
        public NodeInfo(bool isLink,
            bool hasData,
            bool hasChildren,
            string name,
            string path)
        {
            this.IsLink = isLink;
            this.HasData = hasData;
            this.HasChildren = hasChildren;
            this.Name = name;
            this.Path = path;
            // Value and LinkPath default to the same string table entry that ToString appends when
            // a flag is off.
            this.Value = StringTable.GetString38();
            // No value type is known for this node, and the element id count starts at zero.
            this.ValueType = null;
            this.LinkPath = StringTable.GetString38();
            this.ElementIdCount = 0;
        }

        /// <summary>
        /// Initializes a new instance of the NodeInfo class.
        /// </summary>
        /// <param name="isLink">If set to <c>true</c> is link.</param>
        /// <param name="hasData">If set to <c>true</c> has data.</param>
        /// <param name="hasChildren">If set to <c>true</c> has children.</param>
        /// <param name="name">Name.</param>
        /// <param name="path">Path.</param>
        /// <param name="value">Value.</param>
        /// <param name="linkPath">Link path.</param>
        /// <param name="elementIdCount">Element identifier count.</param>
        public NodeInfo(bool isLink,
            bool hasData,
            bool hasChildren,
            string name,
            string path,
            string value,
            string linkPath,
            int elementIdCount,
            System.Type valueType,
            List<Tuple<object, MethodInfo>> listenerDetails)
        {
            // Every property is set only here or in the shorter constructor. A NodeInfo does not
            // change once it is built.
            this.IsLink = isLink;
            this.HasData = hasData;
            this.HasChildren = hasChildren;
            this.Name = name;
            this.Path = path;
            this.Value = value;
            this.ValueType = valueType;
            this.LinkPath = linkPath;
            this.ElementIdCount = elementIdCount;
            this.ListenerDetails = listenerDetails;
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="LORVIBEX.Data.NodeInfo"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="LORVIBEX.Data.NodeInfo"/>.</returns>
        public override string ToString()
        {
            // The name is followed by one marker when the node is a link and another when it has
            // children. Each flag that is off contributes the same default entry used for Value.
            return this.Name + (IsLink ? StringTable.GetString224() : StringTable.GetString38()) + (HasChildren ? StringTable.GetString225() : StringTable.GetString38());
        }
    }
}
