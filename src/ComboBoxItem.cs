namespace COM2IKKM
{
    /// <summary>
    /// Класс для заполнения значений таблиц ККМ в ссылочном ComboBox (Этот класс есть везде - на все формы)
    /// </summary>
    public class ComboBoxItem
    { 
   
        public string Text
        {
            get;
            set;
        }

        public int Value
        {
            get;
            set;
        }

        /// <summary>
        /// The ComboBox shows ToString, so the Text is what appears in the list.
        /// </summary>
        public override string ToString()
        {
            return Text;
        }

        /// <summary>
        /// Value holds the index passed in, to be read back from the selected item.
        /// </summary>
        public ComboBoxItem(string aText, int aIndex)
        {
            this.Text = aText;
            this.Value = aIndex;
        }
    }
}
