/*
 * Holds descriptions of register tables for lists: ShtrihMTableParam pairs a table name with an
 * index, exposed as Text and Value with ToString returning the name, plus the row and field counts
 * given at construction; FieldSchema is a bare holder for a field's name, type, length and bounds,
 * filled in by its users.
 */
using System;

namespace COM2IKKM
{
    /// <summary>
    /// Параметры таблицы ККМ в элементе ComboBox динамический список доступных таблиц ККМ
    /// </summary>
    public class ShtrihMTableParam
    {
        public string TableName = "";
        /// <summary>
        /// Index is private and is read or changed only through Value.
        /// </summary>
        private int Index;
        public ushort RowCount = 1;
        public byte FieldCount = 1;

        public ShtrihMTableParam(string aName, int aIndex, ushort aRowCount, byte aFieldCount)
        {
            this.TableName = aName;
            this.Index = aIndex;
            this.RowCount = aRowCount;
            this.FieldCount = aFieldCount;
        }

        public string Text
        {
            get { return this.TableName; }
            set { this.TableName = value; }
        }

        public int Value
        {
            get { return this.Index; }
            set { this.Index = value; }
        }

        public override string ToString()
        {
            return TableName;
        }
        
    }

    public class FieldSchema
    {
        public string FieldName = "";
        public byte Type;
        public UInt16 Length;
        public UInt16 Maximum;
        public UInt16 Minimum;

        public FieldSchema()
        {
        }

    }
}
