namespace DigitalTools
{
    /// <summary>
    /// One row of the card list.
    /// </summary>
    public class CardInfo
    {
        public string No { get; set; }
        public string RoomNo { get; set; }
        public string CardNo { get; set; }
    }
}
