using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;



/// <summary>
/// Auto layout lets the runtime pick field order and packing, so instances of this class cannot be
/// marshaled to native code as a formatted type, and reordering the fields below changes nothing
/// any native caller could depend on.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class LastIndexOfGreaterThan {
    public object AsyncStateIsPublic;
	
    /// <summary>
    /// The handle is stored as given, IntPtr.Zero included. The class has no finalizer or Dispose,
    /// so whoever created the handle stays responsible for releasing it.
    /// </summary>
    public IntPtr getIsCompletedIReferenceArray; // pointer



    public object[] AsAnyMarshalerArgRegKeyDelHive;



    
    public int   PentityDeclDoubleQuote;


    /// <summary>
    /// Each element holds -128 to 127. A byte value such as 200 stored here through an unchecked
    /// cast reads back as -56.
    /// </summary>
    public sbyte[] IsStringTruncate;


    public int[] ReadOnlyDictionaryDefineByValTStr;
    /// <summary>
    /// Stores every argument as is, with no null or range checks. The three arrays are kept by
    /// reference, not copied, so later writes by the caller to those arrays show through these
    /// fields.
    /// </summary>
    public LastIndexOfGreaterThan(object a, IntPtr b, object[] c, int d, sbyte[] e, int[] f) {
        this.AsyncStateIsPublic = a;
        this.getIsCompletedIReferenceArray = b;
        this.AsAnyMarshalerArgRegKeyDelHive = c;
        this.PentityDeclDoubleQuote = d;
        this.IsStringTruncate = e;
        this.ReadOnlyDictionaryDefineByValTStr = f;
    }
}


/// <summary>
/// As with the other classes in this file, auto layout rules out passing an instance to native code
/// as a formatted structure.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class SEPMinuteSuffGetHashFromHandle {
    public object SZArrayHelperRegistryPermissionAccess;
	
    /// <summary>
    /// Stored unchanged. Nothing in this class releases or validates the handle, so its lifetime
    /// belongs to the caller.
    /// </summary>
    public IntPtr InitializeServerObjectIStackWalk; // pointer


    public object[] GetInternalAppIdProperties;



    
    public int   RegisterTrackingHandlerGenerateAssemblyEvidence;




    
    public int[] SwapMethodBodyStrongNameTokenFromAssembly;
    /// <summary>
    /// Null arrays and a null object are accepted and kept. Readers of these fields must allow for
    /// null, an empty array and any int, negatives included.
    /// </summary>
    public SEPMinuteSuffGetHashFromHandle(object a, IntPtr b, object[] c, int d, int[] e) {
        this.SZArrayHelperRegistryPermissionAccess = a;
        this.InitializeServerObjectIStackWalk = b;
        this.GetInternalAppIdProperties = c;
        this.RegisterTrackingHandlerGenerateAssemblyEvidence = d;
        this.SwapMethodBodyStrongNameTokenFromAssembly = e;
    }
}


/// <summary>
/// Auto layout, so the field order below has no effect on any native view of this object.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class GetParentPushref {
    public object ChannelSchemeOrder;
	
    public IntPtr GroupBlobData; // pointer


    public object[] UCOMIRunningObjectTableVisibleToAllHosts;



    
    public int   BeginInvokeObjectProgress;


    /// <summary>
    /// Values are limited to -128 to 127. Converting a byte above 127 wraps, for example 255
    /// becomes -1.
    /// </summary>
    public sbyte[] ToUniversalTimeViewAcl;
    /// <summary>
    /// The array arguments are shared with the caller, not copied, so mutating them afterwards
    /// changes this record too.
    /// </summary>
    public GetParentPushref(object a, IntPtr b, object[] c, int d, sbyte[] e) {
        this.ChannelSchemeOrder = a;
        this.GroupBlobData = b;
        this.UCOMIRunningObjectTableVisibleToAllHosts = c;
        this.BeginInvokeObjectProgress = d;
        this.ToUniversalTimeViewAcl = e;
    }
}




/// <summary>
/// Same shape as the neighbouring five-field classes. The types differ, so an instance of one
/// cannot stand in for another.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class KeyStoregetLicenseFile {
    public object ArgRegKeyStrLenBugOperationCanceledException;
	
    public IntPtr SZGenericArrayEnumeratorResolveSystemPolicy; // pointer


    public object[] opImplicitgetIsByRef;



    
    public int   InvalidOperationEmptyQueueSizedArray;


    public sbyte[] UnmanagedRegionInfo;
    /// <summary>
    /// Plain field assignment. Construction cannot fail and performs no checks on any argument.
    /// </summary>
    public KeyStoregetLicenseFile(object a, IntPtr b, object[] c, int d, sbyte[] e) {
        this.ArgRegKeyStrLenBugOperationCanceledException = a;
        this.SZGenericArrayEnumeratorResolveSystemPolicy = b;
        this.opImplicitgetIsByRef = c;
        this.InvalidOperationEmptyQueueSizedArray = d;
        this.UnmanagedRegionInfo = e;
    }
}


/// <summary>
/// Runtime-chosen layout, so the class cannot be marshaled as a formatted type.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class CertificatesetDayNames {
    public object HebrewNumberParsingContextCMSASSEMBLYDEPLOYMENTFLAGMAPFILEEXTENSIONS;
	
    public IntPtr getSpinCountgetCurrencyEnglishName; // pointer


    public object[] TaskToApmReaderWriterLock;


    
    public int   AllowTrailingWhiteGetChannel;


    public sbyte[] CreateLinkedTokenSourceFindReferenceInContext;
    /// <summary>
    /// The object and array arguments are kept by reference. Two records built from the same array
    /// see each other's element changes.
    /// </summary>
    public CertificatesetDayNames(object a, IntPtr b, object[] c, int d, sbyte[] e) {
        this.HebrewNumberParsingContextCMSASSEMBLYDEPLOYMENTFLAGMAPFILEEXTENSIONS = a;
        this.getSpinCountgetCurrencyEnglishName = b;
        this.TaskToApmReaderWriterLock = c;
        this.AllowTrailingWhiteGetChannel = d;
        this.CreateLinkedTokenSourceFindReferenceInContext = e;
    }
}


/// <summary>
/// Auto layout, so field declaration order carries no meaning outside managed code.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class CMSFILEHASHALGORITHMMDTypeLibTypeAttribute {
    public object getOEMCodePageforkJoinContextID;
	
    public IntPtr capacityIsCanonical; // pointer


    public object[] HostProtectionPermissionoVft;

    public int   CaptureGetMaxThreads;
    public sbyte[] setSponsorshipTimeoutMethodSpec;
    /// <summary>
    /// No checks are made. A zero handle, a null array or a negative count all go in unchanged.
    /// </summary>
    public CMSFILEHASHALGORITHMMDTypeLibTypeAttribute(object a, IntPtr b, object[] c, int d, sbyte[] e) {
        this.getOEMCodePageforkJoinContextID = a;
        this.capacityIsCanonical = b;
        this.HostProtectionPermissionoVft = c;
        this.CaptureGetMaxThreads = d;
        this.setSponsorshipTimeoutMethodSpec = e;
    }
}


/// <summary>
/// Holds an int array instead of an sbyte array, so elements range over the full 32-bit signed
/// span.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class ReadOnlyNetFramework {
    public object SelectThreadStateException;
	
    public IntPtr AddSystemAclDetachable; // pointer


    public object[] UnauthenticatedPrincipalPurge;



    
    public int   getHeaderNameFromTicks;


    public int[] AddrOfPinnedObjectSecureStringToGlobalAllocUnicode;
    /// <summary>
    /// The int array is shared with the caller, not copied.
    /// </summary>
    public ReadOnlyNetFramework(object a, IntPtr b, object[] c, int d, int[] e) {
        this.SelectThreadStateException = a;
        this.AddSystemAclDetachable = b;
        this.UnauthenticatedPrincipalPurge = c;
        this.getHeaderNameFromTicks = d;
        this.AddrOfPinnedObjectSecureStringToGlobalAllocUnicode = e;
    }
}


/// <summary>
/// The four-field form, with no trailing small-number or whole-number list.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class AppDomainSortingSetupInfosetPartialTrustVisibleAssemblies {
    public object setInfrastructureFileStatusFlags;
	
    public IntPtr GetItemoInst; // pointer


    public object[] getUseMachineKeyStoreEpsilon;



    
    public int   ZoneNetClient;
    /// <summary>
    /// Stores the four arguments unchanged. The handle is neither owned nor freed here.
    /// </summary>
    public AppDomainSortingSetupInfosetPartialTrustVisibleAssemblies(object a, IntPtr b, object[] c, int d) {
        this.setInfrastructureFileStatusFlags = a;
        this.GetItemoInst = b;
        this.getUseMachineKeyStoreEpsilon = c;
        this.ZoneNetClient = d;
    }
}


/// <summary>
/// Auto layout, so an instance cannot be handed to native code as a structure.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class CustomAttributeDataEndOfLine {
    public object IsOKToActivateInvalidOperationCannotRemoveFromStackOrQueue;
	
    public IntPtr getUseUserOverrideFeedbackSize; // pointer


    public object[] ThrowOnUnmappableCharUseAsmgetStructuralComparer;



    
    public int   ProgIdAttributeWaitingForActivation;


    public sbyte[] NoContextgetIsEmpty;
    /// <summary>
    /// Arrays are kept by reference, and null is accepted for any reference argument.
    /// </summary>
    public CustomAttributeDataEndOfLine(object a, IntPtr b, object[] c, int d, sbyte[] e) {
        this.IsOKToActivateInvalidOperationCannotRemoveFromStackOrQueue = a;
        this.getUseUserOverrideFeedbackSize = b;
        this.ThrowOnUnmappableCharUseAsmgetStructuralComparer = c;
        this.ProgIdAttributeWaitingForActivation = d;
        this.NoContextgetIsEmpty = e;
    }
}


/// <summary>
/// Runtime-chosen field order, so nothing may rely on the field offsets.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class EventWaitHandleSecurityGenericAce {
    public object TokenUserClaimAttributesUIPermissionAttribute;
	
    public IntPtr GetByteCountLocalSignatureMetadataToken; // pointer


    public object[] USEROBJECTFLAGSDecryptValue;



    
    public int   EventFieldFormatObjRef;


    public sbyte[] GetUnicodeCategoryIUnrestrictedPermission;
    /// <summary>
    /// Stores the arguments without validation or copying.
    /// </summary>
    public EventWaitHandleSecurityGenericAce(object a, IntPtr b, object[] c, int d, sbyte[] e) {
        this.TokenUserClaimAttributesUIPermissionAttribute = a;
        this.GetByteCountLocalSignatureMetadataToken = b;
        this.USEROBJECTFLAGSDecryptValue = c;
        this.EventFieldFormatObjRef = d;
        this.GetUnicodeCategoryIUnrestrictedPermission = e;
    }
}


/// <summary>
/// The four-field form, auto layout.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class ComRedirectionProxylist {
    public object getCryptoKeySecurityAllButOverflow;
	
    public IntPtr GetPropertySigHelpergetInitialLeaseTime; // pointer


    public object[] getIsConsoleEnabledsetNextActivator;



    
    public int   setParametersRecordArrayElementFixup;
    /// <summary>
    /// Plain assignment. A zero handle and a null array are both accepted.
    /// </summary>
    public ComRedirectionProxylist(object a, IntPtr b, object[] c, int d) {
        this.getCryptoKeySecurityAllButOverflow = a;
        this.GetPropertySigHelpergetInitialLeaseTime = b;
        this.getIsConsoleEnabledsetNextActivator = c;
        this.setParametersRecordArrayElementFixup = d;
    }
}


[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class WinWindowsHashtableEnumerator {
    public object GetCustomAttributePropsgetReferenceIdentity;
	
    public IntPtr SchedulerPairConstantSplittableMap; // pointer


    public object[] AtNmTokenDenyOnlyPrimarySid;



    
    public int   SystemAlarmObjectDefineParameter;
    public WinWindowsHashtableEnumerator(object a, IntPtr b, object[] c, int d) {
        this.GetCustomAttributePropsgetReferenceIdentity = a;
        this.SchedulerPairConstantSplittableMap = b;
        this.AtNmTokenDenyOnlyPrimarySid = c;
        this.SystemAlarmObjectDefineParameter = d;
    }
}


[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class TanhSeed {
    public object IsWeakKeySEPPm;
	
    public IntPtr IsNestedPublicDoesTextualDefinitionMatchTextualReference; // pointer


    public object[] CurrencyPositivePatternDecryptKeyExchange;



    
    public int   DNNReadSingle;
    public TanhSeed(object a, IntPtr b, object[] c, int d) {
        this.IsWeakKeySEPPm = a;
        this.IsNestedPublicDoesTextualDefinitionMatchTextualReference = b;
        this.CurrencyPositivePatternDecryptKeyExchange = c;
        this.DNNReadSingle = d;
    }
}


[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class CurrentSizetickNow {
    public object MyDocumentsGetLocals;
	
    public IntPtr SizeReclaimationLimitStable; // pointer


    public object[] INVOKEFUNCRSAParameters;



    
    public int   AddMemoryPressuresetIsSecured;
    public CurrentSizetickNow(object a, IntPtr b, object[] c, int d) {
        this.MyDocumentsGetLocals = a;
        this.SizeReclaimationLimitStable = b;
        this.INVOKEFUNCRSAParameters = c;
        this.AddMemoryPressuresetIsSecured = d;
    }
}


[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class SymbolTokenLazyInternalExceptionHolder {
    public object DestroyScoutServicePackMajor;
	
    public IntPtr UseSaltIDependentOSMetadataEntry; // pointer


    public object[] ParseNumbersInlineBrTarget;



    
    public int   ContractClassForAttributeCustomMarshaler;
    public SymbolTokenLazyInternalExceptionHolder(object a, IntPtr b, object[] c, int d) {
        this.DestroyScoutServicePackMajor = a;
        this.UseSaltIDependentOSMetadataEntry = b;
        this.ParseNumbersInlineBrTarget = c;
        this.ContractClassForAttributeCustomMarshaler = d;
    }
}


[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class GetDefaultReaderYearDateSep {
    public object MBIndexOf;
	
    public IntPtr getClassNameAsyncStateMachineAttribute; // pointer


    public object[] LongLengthDenyOnlyWindowsDeviceGroup;



    
    public int   TokenUserClaimAttributesIdentityHolder;
    public GetDefaultReaderYearDateSep(object a, IntPtr b, object[] c, int d) {
        this.MBIndexOf = a;
        this.getClassNameAsyncStateMachineAttribute = b;
        this.LongLengthDenyOnlyWindowsDeviceGroup = c;
        this.TokenUserClaimAttributesIdentityHolder = d;
    }
}


[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class OnValueChangedPrivate {
    public object TypeUnloadedExceptionRemove;
	
    public IntPtr TKINDRECORDHasFieldMarshal; // pointer


    public object[] GetFramesTraceGuidQueryList;



    
    public int   ContextInlineMissingMemberException;
    public OnValueChangedPrivate(object a, IntPtr b, object[] c, int d) {
        this.TypeUnloadedExceptionRemove = a;
        this.TKINDRECORDHasFieldMarshal = b;
        this.GetFramesTraceGuidQueryList = c;
        this.ContextInlineMissingMemberException = d;
    }
}


[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class FileTimegetXmlSegment {
    public object GetNamespacegetKeyInfoElement;
	
    public IntPtr setDayNamesTags; // pointer


    public object[] ConvertPermissionSetsetWriteTimeout;



    
    public int   getAccessRightTypeGetHashFromHandle;


    public sbyte[] OperationStartedFNonBrowsable;
    public FileTimegetXmlSegment(object a, IntPtr b, object[] c, int d, sbyte[] e) {
        this.GetNamespacegetKeyInfoElement = a;
        this.setDayNamesTags = b;
        this.ConvertPermissionSetsetWriteTimeout = c;
        this.getAccessRightTypeGetHashFromHandle = d;
        this.OperationStartedFNonBrowsable = e;
    }
}


[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class getAvailableFreeSpaceITypeLibExporterNotifySink {
    public object DelegateBindingFlagsTimeSpanResult;
	
    public IntPtr IsBackgroundResourceManagerLookupFailed; // pointer


    public object[] setPolicyStatementSetCustomAttribute;



    
    public int   ProductReadBoolean;
    public getAvailableFreeSpaceITypeLibExporterNotifySink(object a, IntPtr b, object[] c, int d) {
        this.DelegateBindingFlagsTimeSpanResult = a;
        this.IsBackgroundResourceManagerLookupFailed = b;
        this.setPolicyStatementSetCustomAttribute = c;
        this.ProductReadBoolean = d;
    }
}


[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class AddSurrogateQWord {
    public object SuppressMergeCheckAttributeBuiltinRemoteDesktopUsersSid;
	
    public IntPtr MonitoringTotalAllocatedMemorySizegetMethod; // pointer


    public object[] GetXmlNamespaceForMethodResponseStructLayoutAttribute;



    
    public int   InvokeMembersetSite;
    public AddSurrogateQWord(object a, IntPtr b, object[] c, int d) {
        this.SuppressMergeCheckAttributeBuiltinRemoteDesktopUsersSid = a;
        this.MonitoringTotalAllocatedMemorySizegetMethod = b;
        this.GetXmlNamespaceForMethodResponseStructLayoutAttribute = c;
        this.InvokeMembersetSite = d;
    }
}


[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class getChildrenStrongNameSignatureVerificationFromImage {
    public object getHasPropertiesZoneMembershipCondition;
	
    public IntPtr EraseEndOfFilesetHeaders; // pointer


    public object[] GetCultureInfoDefineInitializedData;



    
    public int   DeniedPermissionsArrayTypeMismatchException;
    public getChildrenStrongNameSignatureVerificationFromImage(object a, IntPtr b, object[] c, int d) {
        this.getHasPropertiesZoneMembershipCondition = a;
        this.EraseEndOfFilesetHeaders = b;
        this.GetCultureInfoDefineInitializedData = c;
        this.DeniedPermissionsArrayTypeMismatchException = d;
    }
}


[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class setFullDateTimePatterngetCursorTop {
    public object MachineKeysetGetOptionalCustomModifiers;
	
    public IntPtr AssertFailureAborted; // pointer


    public object[] CurrentCultureIgnoreCaseFreeNamedDataSlot;



    
    public int   FUNCFLAGFRESTRICTEDInvalidComObjectException;
    public setFullDateTimePatterngetCursorTop(object a, IntPtr b, object[] c, int d) {
        this.MachineKeysetGetOptionalCustomModifiers = a;
        this.AssertFailureAborted = b;
        this.CurrentCultureIgnoreCaseFreeNamedDataSlot = c;
        this.FUNCFLAGFRESTRICTEDInvalidComObjectException = d;
    }
}


[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class getApplyToMembersPermitOnly {
    public object MethodBuilderInstantiationTitlecaseLetter;
	
    public IntPtr BinaryReaderRijndaelManagedTransformMode; // pointer


    public object[] GetManifestResourceStreamIReflectableType;



    
    public int   BeginGetResponseConsoleApplication;
    public getApplyToMembersPermitOnly(object a, IntPtr b, object[] c, int d) {
        this.MethodBuilderInstantiationTitlecaseLetter = a;
        this.BinaryReaderRijndaelManagedTransformMode = b;
        this.GetManifestResourceStreamIReflectableType = c;
        this.BeginGetResponseConsoleApplication = d;
    }
}


[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class useApmPatternSurname {
    public object LocalityTaskStops;
	
    public IntPtr DefinitionToTextMetadataSectionSchemaVersion; // pointer


    public object[] IVectorViewToIReadOnlyListAdapterExponent;



    
    public int   getAccountDomainSidgetMaximumConcurrencyLevel;
    public useApmPatternSurname(object a, IntPtr b, object[] c, int d) {
        this.LocalityTaskStops = a;
        this.DefinitionToTextMetadataSectionSchemaVersion = b;
        this.IVectorViewToIReadOnlyListAdapterExponent = c;
        this.getAccountDomainSidgetMaximumConcurrencyLevel = d;
    }
}


[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class IsPrimeFileAssociationSection {
    public object CompareToStructPropertyWriter;
	
    public IntPtr CheckSumAlgorithmIdIObjectHandle; // pointer


    public object[] eventMessagesetIgnoreCase;



    
    public int   InternalImplResourceManagerFoundResourceSetInCache;
    public IsPrimeFileAssociationSection(object a, IntPtr b, object[] c, int d) {
        this.CompareToStructPropertyWriter = a;
        this.CheckSumAlgorithmIdIObjectHandle = b;
        this.eventMessagesetIgnoreCase = c;
        this.InternalImplResourceManagerFoundResourceSetInCache = d;
    }
}


[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class ConstructorBuilderEnsureCapacity {
    public object IsSecuritySafeCriticalWaitDelegate;
	
    public IntPtr getLinuxCharUnknownHigh; // pointer


    public object[] TrimExperimentCharSetMask;



    
    public int   GuidAttributeSetAllDateTimePatterns;
    public ConstructorBuilderEnsureCapacity(object a, IntPtr b, object[] c, int d) {
        this.IsSecuritySafeCriticalWaitDelegate = a;
        this.getLinuxCharUnknownHigh = b;
        this.TrimExperimentCharSetMask = c;
        this.GuidAttributeSetAllDateTimePatterns = d;
    }
}


/// <summary>
/// The sbyte array holds values from -128 to 127, and an unchecked cast of 128 stores -128.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class TaskgetIsBackground {
    public object ControllerCommandDXYNN;
	
    public IntPtr IsNestedFamANDAssembyteBuffer; // pointer


    public object[] GetTargetRemotingXmlConfigFileParser;



    
    public int   ResourceTypeIdIntSizeDXNM;


    public sbyte[] LoggingLevelssetXmlTypeNamespace;
    /// <summary>
    /// The arrays are shared with the caller, and construction performs no checks.
    /// </summary>
    public TaskgetIsBackground(object a, IntPtr b, object[] c, int d, sbyte[] e) {
        this.ControllerCommandDXYNN = a;
        this.IsNestedFamANDAssembyteBuffer = b;
        this.GetTargetRemotingXmlConfigFileParser = c;
        this.ResourceTypeIdIntSizeDXNM = d;
        this.LoggingLevelssetXmlTypeNamespace = e;
    }
}


[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class NestedTypegetOaepSHA {
    public object getOwnerTransformMetadata;
	
    public IntPtr getIsGenericParameterGetBaseException; // pointer


    public object[] FlowActivityIfNeededDeclareLocal;



    
    public int   StringToHStringCompletedSynchronously;
    public NestedTypegetOaepSHA(object a, IntPtr b, object[] c, int d) {
        this.getOwnerTransformMetadata = a;
        this.getIsGenericParameterGetBaseException = b;
        this.FlowActivityIfNeededDeclareLocal = c;
        this.StringToHStringCompletedSynchronously = d;
    }
}


/// <summary>
/// The trailing int array is kept by reference, not copied.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class ArgRegKeyDelHiveIAssemblyName {
    public object setAsIntgetCharUnknown;
	
    public IntPtr LUNARETOCHNInitialCount; // pointer


    public object[] NextActivatorIsProperty;



    
    public int   SecurityElementTypeGetWeekOfYear;


    public int[] ReferenceCountValuesetDeploymentId;
    /// <summary>
    /// Null is accepted for every reference argument, and the handle is not owned by this object.
    /// </summary>
    public ArgRegKeyDelHiveIAssemblyName(object a, IntPtr b, object[] c, int d, int[] e) {
        this.setAsIntgetCharUnknown = a;
        this.LUNARETOCHNInitialCount = b;
        this.NextActivatorIsProperty = c;
        this.SecurityElementTypeGetWeekOfYear = d;
        this.ReferenceCountValuesetDeploymentId = e;
    }
}


[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class AddPropertyAssemblyKeyNameAttribute {
    public object OAVariantLibSYSKIND;
	
    public IntPtr ForkJoinOperationTypeContainedInManifestFile; // pointer


    public object[] SepGetMethodInfo;



    
    public int   IPersistFileStelemR;
    public AddPropertyAssemblyKeyNameAttribute(object a, IntPtr b, object[] c, int d) {
        this.OAVariantLibSYSKIND = a;
        this.ForkJoinOperationTypeContainedInManifestFile = b;
        this.SepGetMethodInfo = c;
        this.IPersistFileStelemR = d;
    }
}


[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class GREGORIANXLITFRENCHArraySubType {
    public object ToSByteContinuationTask;
	
    public IntPtr CausalitySourceInternalObjectTypeE; // pointer


    public object[] FunctionPtrBaseUtcOffset;



    
    public int   DSAParametersIgnoreVisibility;
    public GREGORIANXLITFRENCHArraySubType(object a, IntPtr b, object[] c, int d) {
        this.ToSByteContinuationTask = a;
        this.CausalitySourceInternalObjectTypeE = b;
        this.FunctionPtrBaseUtcOffset = c;
        this.DSAParametersIgnoreVisibility = d;
    }
}


[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class FailureKindGetDeploymentProperty {
    public object NullAuthorityaddFirstChanceException;
	
    public IntPtr PortSoapMonthDay; // pointer


    public object[] OfflineCheckSubTreeReadPermission;



    
    public int   ComRegisterFunctionAttributeTables;
    public FailureKindGetDeploymentProperty(object a, IntPtr b, object[] c, int d) {
        this.NullAuthorityaddFirstChanceException = a;
        this.PortSoapMonthDay = b;
        this.OfflineCheckSubTreeReadPermission = c;
        this.ComRegisterFunctionAttributeTables = d;
    }
}


[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class AllLocalFilesgetPublicKey {
    public object MetadataSectionContentTypePositiveSign;
	
    public IntPtr IANumberFormat; // pointer


    public object[] IsLittleEndianIsThreadOwnerTrackingEnabled;



    
    public int   AllocCoTaskMemSetAudit;
    public AllLocalFilesgetPublicKey(object a, IntPtr b, object[] c, int d) {
        this.MetadataSectionContentTypePositiveSign = a;
        this.IANumberFormat = b;
        this.IsLittleEndianIsThreadOwnerTrackingEnabled = c;
        this.AllocCoTaskMemSetAudit = d;
    }
}


/// <summary>
/// Auto layout, so the class cannot be marshaled to native code as a formatted type.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class NoCodeDownloadsetItem {
    public object CountedUtfJsongetNumberDecimalDigits;
	
    public IntPtr GetSignerCertificateCMSSECTIONIDREGISTRYKEYSECTION; // pointer


    public object[] EmbeddedIDefinitionAppId;



    
    public int   ReadTimeoutAssemblyIsolationByMachine;


    public int[] SegmentSeparatorSwitchValueState;
    /// <summary>
    /// The int array is shared with the caller, so later changes to it are visible through this
    /// field.
    /// </summary>
    public NoCodeDownloadsetItem(object a, IntPtr b, object[] c, int d, int[] e) {
        this.CountedUtfJsongetNumberDecimalDigits = a;
        this.GetSignerCertificateCMSSECTIONIDREGISTRYKEYSECTION = b;
        this.EmbeddedIDefinitionAppId = c;
        this.ReadTimeoutAssemblyIsolationByMachine = d;
        this.SegmentSeparatorSwitchValueState = e;
    }
}


/// <summary>
/// Runtime-chosen layout, so field order carries no meaning outside managed code.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class ControlCDelegateDataGetCurrentMethod {
    public object StartListeningGetRuntimeEvents;
	
    public IntPtr FCanCreateRequiresStringComparison; // pointer


    public object[] EndOfStringgetLoaderOptimization;



    
    public int   PopDirectionalFormatSetByIndex;


    public int[] DiscretionaryAclUntrustedEncoderExceptionFallbackBuffer;
    /// <summary>
    /// Stores the arguments unchanged, with no null, range or handle checks.
    /// </summary>
    public ControlCDelegateDataGetCurrentMethod(object a, IntPtr b, object[] c, int d, int[] e) {
        this.StartListeningGetRuntimeEvents = a;
        this.FCanCreateRequiresStringComparison = b;
        this.EndOfStringgetLoaderOptimization = c;
        this.PopDirectionalFormatSetByIndex = d;
        this.DiscretionaryAclUntrustedEncoderExceptionFallbackBuffer = e;
    }
}


[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class HaveSecondLcid {
    public object TicksPerSecondGetDefaultWriter;
	
    public IntPtr SystemExceptionIMessageCtrl; // pointer


    public object[] HasExtensionRecord;



    
    public int   getIsVirtualBool;
    public HaveSecondLcid(object a, IntPtr b, object[] c, int d) {
        this.TicksPerSecondGetDefaultWriter = a;
        this.SystemExceptionIMessageCtrl = b;
        this.HasExtensionRecord = c;
        this.getIsVirtualBool = d;
    }
}


[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class FieldInfoPublicKey {
    public object TokenCapabilitiesSessionInfo;
	
    public IntPtr YearDateSepDeliverClientContextToServerContext; // pointer


    public object[] getDaylightDeltamemidDestructor;



    
    public int   HebrewEraAtIdref;
    public FieldInfoPublicKey(object a, IntPtr b, object[] c, int d) {
        this.TokenCapabilitiesSessionInfo = a;
        this.YearDateSepDeliverClientContextToServerContext = b;
        this.getDaylightDeltamemidDestructor = c;
        this.HebrewEraAtIdref = d;
    }
}


[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class RootgetView {
    public object getSecurityInfrastructuregetChannelPriority;
	
    public IntPtr MemoryStreamIEquatable; // pointer


    public object[] AcquireReaderLockSetInterfaceConstraints;



    
    public int   IsValidTextTypeLibVarAttribute;
    public RootgetView(object a, IntPtr b, object[] c, int d) {
        this.getSecurityInfrastructuregetChannelPriority = a;
        this.MemoryStreamIEquatable = b;
        this.AcquireReaderLockSetInterfaceConstraints = c;
        this.IsValidTextTypeLibVarAttribute = d;
    }
}
