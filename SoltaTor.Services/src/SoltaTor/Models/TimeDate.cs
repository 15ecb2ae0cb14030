namespace SoltaTor.Models
{
    /// <summary>The current date and time as the time service reports them.</summary>
    public class TimeDate
    {
        public string Date { get; set; }
        public string Time { get; set; }
    }
}
