namespace LLMAccess
{
    public interface IEmbedder
    {
        VectorEntryCollection Embed(string text);
    }

    public interface IEmbededContent<T>
    {
        T Content { get; }
        double[] Vector { get; }
    }
}
