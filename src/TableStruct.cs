/*
 * Holds one table's field schemas in a fixed-size array, one slot per field, which is filled later
 * by index; the enumerator lets foreach walk the slots in order.
 */
using System.Collections.Generic;
using System.Collections;

namespace COM2IKKM
{
    public class TableStruct
    {
        
        public FieldSchema[] _FieldList;
        private IEnumerator<FieldSchema> InternalGetEnumerator()
        {

            FieldSchema[] fieldList = _FieldList;
            int index = 0;
            // Yields every slot, null ones included, so callers must check each field for null.
            while (index < fieldList.Length)
            {
                FieldSchema field = fieldList[index];
                yield return field;
                ++index;
            }
        }
        
        public IEnumerator<FieldSchema> GetEnumerator()
        {
            return InternalGetEnumerator();
        }
        public TableStruct(ushort aFieldCount)
        {
            _FieldList = new FieldSchema[aFieldCount];
        }
 
        public FieldSchema this[int i]
        {
            get
            {
                return _FieldList[i];
            }
            set
            {
                _FieldList[i] = value;
            }
        }
        /// <summary>
        /// Counts slots, not filled fields.
        /// </summary>
        public int Length
        {
            get
            {
                return _FieldList.Length;
            }
        }
    }
} 
