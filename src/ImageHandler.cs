using Aspose.Words.Loading;

namespace TelleTec
{
    //Callback for handling image resource loading
    public class ImageHandler : IResourceLoadingCallback
    {
        public ResourceLoadingAction ResourceLoading(ResourceLoadingArgs args)
        {
            // Images are skipped; any other resource loads as usual.
            if (args.ResourceType == ResourceType.Image)
                return ResourceLoadingAction.Skip;
            return ResourceLoadingAction.Default;
        }
    }
}
