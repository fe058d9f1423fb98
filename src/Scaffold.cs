namespace BRIREREL.Helpers.SignLibrary { public enum SignCategory {Safety,Parking,Directions,Business} public enum SignStyle {} public enum SignColours {} }
namespace BRIREREL.Services { public enum ShowroomSyncOutcome {} public class PrintCountSyncResult{} public class PlateTemplateSyncResult{} public class FetchTemplatesResult{} public class FetchPhysicalPlatesResult{} }
namespace BRIREREL.Helpers { public enum ShowroomPreviewTone {} }
namespace BRIREREL.Controls { public interface IShowroomClipboard {} }
