namespace Forma
{
    public interface IAccessToken
    {
        string GetAccessToken();
    }
}
