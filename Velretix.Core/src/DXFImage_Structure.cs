/*
 * Carries an image path, integer sizes, a scale factor, insertion coordinates and four long
 * handles as one value.
 */
namespace Velretix.Core
{
    public struct DXFImage_Structure
    {
        public string ipath;
        public long ihandle;
        public int xsize;
        public int ysize;
        public float scalefactor;
        public long ImagedefReactorHandle;
        public long ImagedefHandle;
        public long DictionaryHandle;
        public float xins;
        public float yins;
    }
}
