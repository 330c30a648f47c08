/*
 * Holds the fields of one queued image request: the workflow JSON, its identifier, the target file
 * name, prompt, size and two image names.
 */
namespace ComfyBridge
{
    public class Txt2ImgRequest
    {
        public string ComfyUI_JSON { get; set; }
        public string FileID { get; set; }
        public string FinalFileName { get; set; }
        public string Positive { get; set; }
        public string Width { get; set; }
        public string Height { get; set; }
        public string ReferenceImage { get; set; }
        public string FaceImage { get; set; }
    }
}
