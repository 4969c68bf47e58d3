/*
 * Identifies an SMO object by its name, its schema and the short name of its runtime type, with
 * value equality and hashing over those three parts. The parts come either from a live SMO object
 * or from separately supplied values.
 */
using System;
using System.Globalization;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Server;

namespace Microsoft.SqlServer.Replication.Snapshot
{
	internal class FullyQualifiedSmoObjectName
	{
        private string
            m_Name,
            m_ObjectTypeName,
            m_Schema = "";
        private FullyQualifiedSmoObjectName()
        {
        }
        public FullyQualifiedSmoObjectName(SqlSmoObject smoObject)
        {
            // Objects that are not ScriptSchemaObjectBase keep the empty-string schema.
            if (smoObject is ScriptSchemaObjectBase)
                m_Schema = (smoObject as ScriptSchemaObjectBase).Schema;

            m_Name = (smoObject as NamedSmoObject).Name;
            // Short type name, e.g. "Table", so this matches objectType.Name from the other
            // constructor for the same type.
            m_ObjectTypeName = smoObject.GetType().Name;
        }
        public FullyQualifiedSmoObjectName(string name, string schema, Type objectType)
        {
            m_Name = name;
            m_Schema = schema;
            m_ObjectTypeName = objectType.Name;
        }

        public string Name { get { return m_Name; } }
        public string Schema { get { return m_Schema; } }
        public string ObjectTypeName { get { return m_ObjectTypeName; } }
        public override int GetHashCode()
        {
            // XOR of the three part hashes, so instances whose three parts are equal hash equally.
            return m_Name.GetHashCode() ^ m_Schema.GetHashCode() ^ m_ObjectTypeName.GetHashCode();
        }
        public override bool Equals(object obj)
        {
            FullyQualifiedSmoObjectName fq_obj_name = obj as FullyQualifiedSmoObjectName;
            if (null == fq_obj_name)
                return false;
            else if (
                0 == String.Compare(m_Name, fq_obj_name.m_Name, false, CultureInfo.InvariantCulture) &&
                0 == String.Compare(m_Schema, fq_obj_name.m_Schema, false, CultureInfo.InvariantCulture) &&
                0 == String.Compare(m_ObjectTypeName, fq_obj_name.m_ObjectTypeName, false, CultureInfo.InvariantCulture))
                    return true;
            return false;
        }
    }
	
}
