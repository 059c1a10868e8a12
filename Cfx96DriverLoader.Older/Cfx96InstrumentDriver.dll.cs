namespace Cfx96DriverLoader
{
    [System.Serializable]
    public class DTMPosition
    {
        private int positionNum;
        /// <summary>
        /// Only the PositionNum setter writes this field, so it stays 0 until a position is
        /// assigned.
        /// </summary>
        private int key;
        public string FullId { get; set; }
        public string ReagentName { get; set; }
        public int PositionNum
        {
            get
            {
                return positionNum;
            }
            set
            {
                positionNum = value;
                // Key trails the position by one; for example, PositionNum 5 gives Key 4.
                key = value - 1;
            }
        }
        public int Key
        {
            get
            {
                return key;
            }
        }
    }
}
