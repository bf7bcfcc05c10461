namespace MiraTo.Imaging.Processing {
    
    public sealed class StringResource {
        private const string RESOURCE_NAME = "MiraTo.Imaging.Processing.Resources.StringResource";

        public static string BmpFilter {
            get {
                return resource.GetString("BmpFilter");
            }
        }
        
        public static string JpegFilter {
            get {
                return resource.GetString("JpegFilter");
            }
        }

        private StringResource() {
        }
        
        private static global::MiraTo.Resources.StringResource resource = new global::MiraTo.Resources.StringResource(RESOURCE_NAME);
    }
}
