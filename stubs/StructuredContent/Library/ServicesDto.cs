// Stand-in of the maker's library: request body of the editor's token call.
namespace Welsatix.StructuredContent.Library.Services.Dto
{
    public class TokenRequest
    {
        public bool ForceNewToken { get; set; }
    }
}
