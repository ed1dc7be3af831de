/*
 * Holds one document's tipDocument number and its cui and docId.
 */
namespace melnevel
{
    public class SyncDoc
    {
        public int tipDocument;
        public string cui;
        public string docId;
    }
}
