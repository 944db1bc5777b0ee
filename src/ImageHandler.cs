using Aspose.Words.Loading;

namespace TelleTec
{
    //Callback for handling image resource loading
    public class ImageHandler : IResourceLoadingCallback
    {
        public ResourceLoadingAction ResourceLoading(ResourceLoadingArgs args)
        {
           
            // Every external resource, not only images, is skipped, so linked content never loads
            // and stays missing from the document.
            return ResourceLoadingAction.Skip;
        }
    }
}
