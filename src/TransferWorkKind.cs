/*
 * Upload is an alias of SmallUpload, so the two compare equal.
 */
namespace CylaVel;

internal enum TransferWorkKind { SmallUpload, LargeUpload, Download, Delete, Namespace, LocalCopy, Metadata, Clone, ReversePull, Foreground, Upload = SmallUpload }
