namespace melnevel
{
    /// <summary>
    /// One message of the messaging window; both fields are bound by name in Mesagerie.xaml.
    /// </summary>
    public class Mesaj
    {
        public string data_primire { get; set; }
        public string mesaj { get; set; }
    }
}
