/*
 * Exposes two user options as static bindable properties. The setters write through to
 * UserOptionsLive and raise StaticPropertyChanged, with a null sender, only when a value actually
 * changes. The PropertyInfo accessors look up their reflection data lazily once and then reuse the
 * cached field.
 */
using System.Reflection;
using System.ComponentModel;

namespace LINQPad.UI.EditorTagging;

static class InlineInstructionStaticDefaults
{
   public static event PropertyChangedEventHandler StaticPropertyChanged;

   static void OnPropertyChanged (string name)
   {
      StaticPropertyChanged?.Invoke (null, new PropertyChangedEventArgs (name));
   }
   
   static PropertyInfo _includeDataContextProperty;
   public static PropertyInfo IncludeDataContextProperty => _includeDataContextProperty ??= typeof (InlineInstructionStaticDefaults).GetProperty (nameof (IncludeDataContext));

   public static bool IncludeDataContext
   {
      get => UserOptionsLive.Instance.LastIncludeDataContextLLM;
      set
      {
         // Returning on an unchanged value avoids a redundant store and change notification.
         if (UserOptionsLive.Instance.LastIncludeDataContextLLM == value) return;
         UserOptionsLive.Instance.LastIncludeDataContextLLM = value;
         OnPropertyChanged (nameof (IncludeDataContext));
      }
   }

   static PropertyInfo _includeUnitTestsProperty;
   /// <summary>
   /// The lookup is cached in _includeUnitTestsProperty and resolves the WriteUnitTests property.
   /// </summary>
   public static PropertyInfo WriteUnitTestsProperty => _includeUnitTestsProperty ??=
      typeof (InlineInstructionStaticDefaults).GetProperty (nameof (WriteUnitTests));

   public static bool WriteUnitTests
   {
      get => UserOptionsLive.Instance.LastWriteUnitTestsLLM;
      set
      {
         if (UserOptionsLive.Instance.LastWriteUnitTestsLLM == value) return;
         UserOptionsLive.Instance.LastWriteUnitTestsLLM = value;
         OnPropertyChanged (nameof(WriteUnitTests));
      }
   }

}
