namespace melnevel
{
    /// <summary>
    /// Marks a member that the generated grid columns and the DynTable editor skip. The readers
    /// compare the type name with "IsIgnored", so the class keeps that exact name.
    /// </summary>
    public class IsIgnored : System.Attribute
    {
    }
}
