namespace Lanvino
{
    // One Excel event's sink, as ExcelEvents opens, closes and searches them all.
    internal interface IEventSink
    {
        string Event { get; }
        void Open();
        void Close();
        void Remove(string name);
        bool Has(string name);
    }
}
