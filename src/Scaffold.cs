namespace BRIREREL.Helpers { public enum ShowroomPreviewTone {} }
namespace BRIREREL.Controls { public interface IShowroomClipboard {} }
