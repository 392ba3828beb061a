using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;

namespace lanneren;

public partial class GameSuggestionRow : INotifyPropertyChanged {
	/// <summary>
	/// Backing fields for Votes, HasVoted and the vote label. Each setter compares against the old
	/// value before it raises PropertyChanged.
	/// </summary>
	private int _votes;

	private bool _hasVoted;

	private string _voteLabel;

	private string _firstText;

	private bool _firstFlag;

	private bool _secondFlag;

	private string _secondText;

	/// <summary>
	/// Holds every PropertyChanged subscriber as one multicast delegate. It is null while nothing
	/// is subscribed.
	/// </summary>
	private PropertyChangedEventHandler _propertyChanged;

	private static IntPtr[] _pointerTable1;

	private static IntPtr[] _pointerTable2;

	private static IntPtr[] _pointerTable3;

	private static IntPtr[] _pointerTable4;

	private static IntPtr[] _pointerTable5;

	private static IntPtr[] _pointerTable6;

	private static IntPtr[] _pointerTable7;

	private static IntPtr[] _pointerTable8;

	private static IntPtr[] _pointerTable9;

	private static IntPtr[] _pointerTable10;

	private static IntPtr[] _pointerTable11;

	private static IntPtr[] _pointerTable12;

	private static IntPtr[] _pointerTable13;

	private static IntPtr[] _pointerTable14;

	private static IntPtr[] _pointerTable15;

	private static IntPtr[] _pointerTable16;

	private static IntPtr[] _pointerTable17;

	private static string GetFirstText(GameSuggestionRow a) {
		return a._firstText;
	}

	static GameSuggestionRow() {
		removeUnhandledExceptionTargetSite();
		TYPEKINDIStringableHelper();
		SecureStringToGlobalAllocUnicodeGetAllDateTimePatterns();
		getAttributeTypeMyReaderWriterLock();
		CreateDigestgetPercentPositivePattern();
		ContextPropertiesCommonObjectSecurity();
		ConstructorArgumentsEndCriticalRegion();
		IsFullTypeNameSetExplicitDeploymentMetadataMinimumRequiredVersion();
		SoapMethodAttributeBufferHeight();
		ICryptoTransformcollection();
		BinaryArrayTypeEnumIsSurrogate();
		EventPayloadRSAPKCSKeyExchangeDeformatter();
		setSiteSynchronizationContextProperties();
		LIBFLAGFHIDDENNOTIFCONVERTWARNING();
		BindToStorageEncodingNLS();
		ManifestResourceInfoAtEntity();
		EnumEqualityComparerActivatorCache();
	}

	private static int ReadVotes(GameSuggestionRow a) {
		return a._votes;
	}

	/// <summary>
	/// The setter reads the stored value before assigning, so it can tell whether the value
	/// actually changed.
	/// </summary>
	private static int ReadVotesBeforeSet(GameSuggestionRow a) {
		return a._votes;
	}

	private static PropertyChangedEventHandler GetVotesHandler(GameSuggestionRow a) {
		return a._propertyChanged;
	}

	private static PropertyChangedEventArgs CreateVotesArgs(string a) {
		return new PropertyChangedEventArgs(a);
	}

	/// <summary>
	/// Invoking a null delegate throws. The caller must have read a non-null handler from
	/// GetVotesHandler first.
	/// </summary>
	private static void RaiseVotesChanged(PropertyChangedEventHandler a, object b, PropertyChangedEventArgs c) {
		a(b, c);
	}

	private static int GetVotes(GameSuggestionRow a) {
		return a.Votes;
	}

	/// <summary>
	/// ToString formats with the current culture, so the text follows the user's regional number
	/// settings.
	/// </summary>
	private static string FormatNumber(ref int a) {
		return a.ToString();
	}

	private static bool GetFirstFlag(GameSuggestionRow a) {
		return a._firstFlag;
	}

	private static bool GetSecondFlag(GameSuggestionRow a) {
		return a._secondFlag;
	}

	private static string GetSecondText(GameSuggestionRow a) {
		return a._secondText;
	}

	private static bool ReadHasVoted(GameSuggestionRow a) {
		return a._hasVoted;
	}

	/// <summary>
	/// Same read-before-write step as for votes, used by the HasVoted setter.
	/// </summary>
	private static bool ReadHasVotedBeforeSet(GameSuggestionRow a) {
		return a._hasVoted;
	}

	private static PropertyChangedEventHandler GetHasVotedHandler(GameSuggestionRow a) {
		return a._propertyChanged;
	}

	private static PropertyChangedEventArgs CreateHasVotedArgs(string a) {
		return new PropertyChangedEventArgs(a);
	}

	/// <summary>
	/// As with RaiseVotesChanged, the handler passed in must be non-null.
	/// </summary>
	private static void RaiseHasVotedChanged(PropertyChangedEventHandler a, object b, PropertyChangedEventArgs c) {
		a(b, c);
	}

	private static bool GetHasVoted(GameSuggestionRow a) {
		return a.HasVoted;
	}

	private static string ReadVoteLabel(GameSuggestionRow a) {
		return a._voteLabel;
	}

	private static string ReadVoteLabelBeforeSet(GameSuggestionRow a) {
		return a._voteLabel;
	}

	/// <summary>
	/// String == compares by ordinal value, not by reference. Two nulls are equal, and null never
	/// equals "".
	/// </summary>
	private static bool AreEqual(string a, string b) {
		return a == b;
	}

	private static PropertyChangedEventHandler GetVoteLabelHandler(GameSuggestionRow a) {
		return a._propertyChanged;
	}

	private static PropertyChangedEventArgs CreateVoteLabelArgs(string a) {
		return new PropertyChangedEventArgs(a);
	}

	/// <summary>
	/// Raised only after AreEqual reports that the new label differs from the old one, so rebinding
	/// the same text raises no event.
	/// </summary>
	private static void RaiseVoteLabelChanged(PropertyChangedEventHandler a, object b, PropertyChangedEventArgs c) {
		a(b, c);
	}

	private static bool GetIsInCatalog(GameSuggestionRow a) {
		return a.IsInCatalog;
	}

	private static bool GetCanRemove(GameSuggestionRow a) {
		return a.CanRemove;
	}

	private static PropertyChangedEventHandler GetHandlerForAdd(GameSuggestionRow a) {
		return a._propertyChanged;
	}

	/// <summary>
	/// Delegate.Combine returns the other operand when one side is null, so the first subscriber
	/// becomes the whole list.
	/// </summary>
	private static Delegate CombineHandlers(Delegate a, Delegate b) {
		return Delegate.Combine(a, b);
	}

	private static ref PropertyChangedEventHandler HandlerFieldForAdd(object a, IntPtr b, object[] c) {
		return ref ((GameSuggestionRow)a)._propertyChanged;
	}

	/// <summary>
	/// Returns the value that was in the field. If it differs from the expected value, another
	/// thread changed the list first and the caller must rebuild and try again. This keeps
	/// concurrent subscribers from being lost.
	/// </summary>
	private static PropertyChangedEventHandler ExchangeHandlerForAdd(ref PropertyChangedEventHandler a, PropertyChangedEventHandler b, PropertyChangedEventHandler c) {
		return Interlocked.CompareExchange(ref a, b, c);
	}

	private static PropertyChangedEventHandler GetHandlerForRemove(GameSuggestionRow a) {
		return a._propertyChanged;
	}

	/// <summary>
	/// Delegate.Remove returns null once the last subscriber is gone, and it returns the list
	/// unchanged if the handler was never added.
	/// </summary>
	private static Delegate RemoveHandler(Delegate a, Delegate b) {
		return Delegate.Remove(a, b);
	}

	private static ref PropertyChangedEventHandler HandlerFieldForRemove(object a, IntPtr b, object[] c) {
		return ref ((GameSuggestionRow)a)._propertyChanged;
	}

	/// <summary>
	/// Same compare-and-swap retry rule as ExchangeHandlerForAdd, applied to removal.
	/// </summary>
	private static PropertyChangedEventHandler ExchangeHandlerForRemove(ref PropertyChangedEventHandler a, PropertyChangedEventHandler b, PropertyChangedEventHandler c) {
		return Interlocked.CompareExchange(ref a, b, c);
	}
}
