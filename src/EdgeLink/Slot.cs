namespace EdgeLink
{
    // A remote PC's cell in the layout grid. This PC has none: Config.MainCol/MainRow.
    internal sealed class Slot
    {
        public string Id = "", Name = "";
        public int Col, Row;
    }
}
