/*
 * Provides Windows Forms button, radio button and combo box subclasses that, when Settings.IsWine
 * is true, create no accessibility object and raise their events directly from the control's
 * Events list, plus an ordinal IndexOf helper. A memoizer caches function results by argument. A
 * tagged binary serializer writes each value as a FastTypeCode byte followed by its data. Arrays,
 * ISerializable objects and [Serializable] objects first pass through a reference check, so a
 * repeated instance is written only once. Deserialization reads in the same order and rebuilds
 * shared references from an ID graph, so the writer and the reader must walk the values in
 * identical sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using LINQPad;
namespace QuaneniaSoftware 
{
    /// <summary>
    /// Button whose click behaviour is carried out by hand, without the base OnClick, when
    /// Settings.IsWine is true.
    /// </summary>
    class ButtonEx:Button
    {
        /// <summary>
        /// Key of the Click event in the control's Events list, read once by reflection from a
        /// private static field of Control and then reused; GetField returns null if no such field
        /// exists, and GetValue would then throw.
        /// </summary>
        static object _clickEvent;
        static object ClickEvent => _clickEvent ?? (_clickEvent = typeof (Control).GetField ("s_clickEvent", BindingFlags.NonPublic | BindingFlags.Static).GetValue (null));
        
        /// <summary>
        /// When Settings.IsWine is true, no accessibility object is created for this control;
        /// otherwise the default one is used.
        /// </summary>
        protected override AccessibleObject CreateAccessibilityInstance ()
        {
            if (Settings.IsWine)
                return null;
            
            return base.CreateAccessibilityInstance ();
        }
		protected override void OnClick(EventArgs e)
		{
		    if (Settings.IsWine == false)
            {
                base.OnClick(e);
                return;
            }
		 	
        	// With the base method skipped, the button's DialogResult is copied to its form, if it
        	// has one, and the Click handlers stored in Events are invoked directly; with no
        	// handlers the cast yields null and nothing runs.
        	var form = FindForm ();
        	
        	if (form != null)
        		form.DialogResult = DialogResult;
        	
        	((EventHandler)Events [ClickEvent])?.Invoke (this, e);
        }
    }

    /// <summary>
    /// Radio button that, under Settings.IsWine, raises CheckedChanged straight from its Events
    /// list instead of through the base method.
    /// </summary>
    class RadioButtonEx : RadioButton
    {
        /// <summary>
        /// Key of the CheckedChanged event, read lazily by reflection from a private static field
        /// of RadioButton, under the same null rule as ButtonEx.ClickEvent.
        /// </summary>
        static object _checkChangedEvent;
        static object CheckChangedEvent => _checkChangedEvent ?? (_checkChangedEvent = typeof (RadioButton).GetField ("EVENT_CHECKEDCHANGED", BindingFlags.NonPublic | BindingFlags.Static).GetValue (null));

        protected override AccessibleObject CreateAccessibilityInstance ()
        {
            if (Settings.IsWine)
                return null;

            return base.CreateAccessibilityInstance ();
        }

        protected override void OnCheckedChanged (EventArgs e)
        {
            if (Settings.IsWine == false)
            {
                base.OnCheckedChanged (e);
                return;
            }

            ((EventHandler) Events [CheckChangedEvent])?.Invoke (this, e);
        }
    }
    /// <summary>
    /// Combo box that can ignore one window message while closed and that, under Settings.IsWine,
    /// raises its drop-down events directly from Events.
    /// </summary>
    class ComboBoxEx : ComboBox
    {
        /// <summary>
        /// Lazily read keys of the DropDown and DropDownClosed events, taken by reflection from
        /// private static fields of ComboBox.
        /// </summary>
        static object _dropDownEvent;
        static object _dropDownClosedEvent;
        
        static object DropDownEvent => _dropDownEvent ?? (_dropDownEvent = typeof (ComboBox).GetField ("EVENT_DROPDOWN", BindingFlags.NonPublic | BindingFlags.Static)
                                                                                             .GetValue (null));
        static object DropDownClosedEvent => _dropDownClosedEvent ?? (_dropDownClosedEvent = typeof (ComboBox).GetField ("EVENT_DROPDOWNCLOSED", BindingFlags.NonPublic | BindingFlags.Static)
                                                                                                               .GetValue (null));

        /// <summary>
        /// When true, WndProc drops message 0x20a while the list is not dropped down; every other
        /// message still reaches the base procedure.
        /// </summary>
        public bool DisableScrollWheel { get; set;}

    	protected override void WndProc (ref Message m)
        {
            // Returning before base.WndProc means the control never sees the message; once
            // DroppedDown is true, it is passed on as usual.
            if (DisableScrollWheel && m.Msg == 0x20a && !DroppedDown)
            {
                return;
            }
            
            base.WndProc (ref m);
        }
                
        protected override AccessibleObject CreateAccessibilityInstance ()
        {
            if (Settings.IsWine)
                return null;
            
            return base.CreateAccessibilityInstance ();
        }
        protected override void OnDropDown (EventArgs e)
        {
            if (Settings.IsWine)
            {
                ((EventHandler) Events [DropDownEvent])?.Invoke (this, e);
                return;
            }
            
            base.OnDropDown (e);
        }
        protected override void OnDropDownClosed (EventArgs e)
        {
            if (Settings.IsWine)
            {
                ((EventHandler) Events [DropDownClosedEvent])?.Invoke (this, e);
                // After the DropDownClosed handlers run, the private instance field
                // _dropDownWillBeClosed is set to false by reflection, but only once the window
                // handle exists.
                if (IsHandleCreated)
                    typeof (ComboBox).GetField ("_dropDownWillBeClosed", BindingFlags.NonPublic | BindingFlags.Instance).SetValue (this, false);
                return;
            }
            
            base.OnDropDownClosed (e);
        }
    }
    
    public static class Settings
    {
        public static System.Threading.Tasks.Task<bool> IsWineTask;

        /// <summary>
        /// Reading IsWine blocks on the task's Result until it completes; a null task gives false,
        /// and a faulted task makes Result throw an AggregateException on every read.
        /// </summary>
        public static bool IsWine => IsWineTask?.Result ?? false;
    }

    static class Extensions
    {
        /// <summary>
        /// Searches from startIndex with ordinal, culture-insensitive comparison; returns -1 when
        /// value is absent and startIndex when value is empty, e.g. "a.b".IndexOfOrdinal(".") is 1.
        /// </summary>
        public static int IndexOfOrdinal (this string target, string value, int startIndex = 0) => target.IndexOf (value, startIndex, StringComparison.Ordinal);
    }
} 
namespace LINQPad {
	// Caches the results of a method. Methods taking more than one argument
	// use the overloads below, which key the cache on a tuple of the arguments.

	class Memoizer {
		/// <summary>
		/// The returned wrapper calls getValueFunc once per distinct key and afterwards returns the
		/// stored result; a call that throws stores nothing, so the next call with that key tries
		/// again, and a null key makes the Dictionary throw ArgumentNullException.
		/// </summary>
		public static Func<TKey, TValue> Memoize<TKey, TValue>(Func<TKey, TValue> getValueFunc) {
			var cache = new Dictionary<TKey, TValue>();

			return (key) => {
				// The lock covers both the lookup and the computation, so concurrent callers wait
				// while a value is produced; Monitor locks are re-entrant, so getValueFunc may
				// call this wrapper again on the same thread.
				lock (cache) {
					TValue value;
				
					if (cache.TryGetValue (key, out value))
						return value;
					
				    return cache [key] = getValueFunc (key);
				}
			};
		}

		public static Func<TKey1, TKey2, TValue> Memoize<TKey1, TKey2, TValue>(Func<TKey1, TKey2, TValue> getValueFunc) {
			// The two arguments are packed into one value-tuple key; tuples compare component by
			// component, so two calls with (1, "a") share one entry. The three- and four-argument
			// overloads follow the same pattern.
			var memoizer = Memoize<(TKey1, TKey2), TValue>(key => getValueFunc(key.Item1, key.Item2));
			return (key1, key2) => memoizer((key1, key2));
		}

		public static Func<TKey1, TKey2, TKey3, TValue> Memoize<TKey1, TKey2, TKey3, TValue>(Func<TKey1, TKey2, TKey3, TValue> getValueFunc) {
			var memoizer = Memoize<(TKey1, TKey2, TKey3), TValue>(key => getValueFunc(key.Item1, key.Item2, key.Item3));
			return (key1, key2, key3) => memoizer((key1, key2, key3));
		}
		
		public static Func<TKey1, TKey2, TKey3, TKey4, TValue> Memoize<TKey1, TKey2, TKey3, TKey4, TValue>(Func<TKey1, TKey2, TKey3, TKey4, TValue> getValueFunc) {
			var memoizer = Memoize<(TKey1, TKey2, TKey3, TKey4), TValue>(key => getValueFunc(key.Item1, key.Item2, key.Item3, key.Item4));
			return (key1, key2, key3, key4) => memoizer((key1, key2, key3, key4));
		}
	}

	
	// Specialized version of BinaryFormatter for LINQPad's purpose.
	// Handles enums stored as object types.

	partial class FastSerializer {
		/// <summary>
		/// Tag byte written before every value; writer and reader must agree on these numbers, so
		/// changing one makes earlier streams unreadable.
		/// </summary>
		enum FastTypeCode : byte {
			Null = 0,
			False = 1,
			True = 2,
			Byte = 3,
			SByte = 4,
			Char = 5,
			Int16 = 6,
			UInt16 = 7,
			Int32 = 8,
			UInt32 = 9,
			Int64 = 10,
			UInt64 = 11,
			Single = 12,
			Double = 13,
			Decimal = 14,
			String = 15,
			Enum = 16,
			Type = 17,
			Proxy = 18,		// Never produced
			Array = 19,
			ISerializable = 20,
			SerializableAttribute = 21,
			BinarySerializer = 22,
			FastSerializable = 23
		}

		/// <summary>
		/// Converter shared by every SerializationInfo built for ISerializable objects.
		/// </summary>
		static IFormatterConverter _serializationConverter = new FormatterConverter();
		/// <summary>
		/// Module used to resolve marker-1 type and method tokens in DeserializeType and
		/// DeserializeMethod; it is null unless a module is passed to the constructor.
		/// </summary>
		Module _module;
		/// <summary>
		/// Types from this assembly or the core library are written by full name rather than by
		/// assembly-qualified name.
		/// </summary>
		static Assembly _thisAssembly = typeof(FastSerializer).Assembly;
		static Assembly _coreAssembly = typeof(int).Assembly;

		/// <summary>
		/// Whether mismatches are allowed between serializing and deserializing assembly versions.
		/// </summary>
		public bool AllowMismatchedAssemblies = true;
		/// <summary>
		/// Context passed to GetObjectData, to the (SerializationInfo, StreamingContext)
		/// constructor and to the serialization callback methods.
		/// </summary>
		StreamingContext _streamingContext;

		public FastSerializer (Module primaryModule = null) {
			_module = primaryModule;
		}

		#region Top-level

		/// <summary>
		/// Each top-level call starts a fresh graph, so sharing is tracked only within one call;
		/// every SerializeValue call needs its own matching DeserializeValue call.
		/// </summary>
		public void SerializeValue (BinaryWriter writer, object o) {
			SerializeValueInternal (writer, o, new SerializationGraph ());
		}

		/// <summary>
		/// Checks run in a fixed order, and the first match decides the tag. Null writes only tag
		/// 0, and a bool is folded into tag 1 or 2 with no data byte.
		/// </summary>
		void SerializeValueInternal (BinaryWriter writer, object o, SerializationGraph graph) {
			if (o == null) { 
				writer.Write ((byte) FastTypeCode.Null);
				return;
			}
		
		    if (o is bool) {
				writer.Write ((byte) ((bool) o ? FastTypeCode.True : FastTypeCode.False));
				return;
			}
			if (o is byte) {
				writer.Write ((byte) FastTypeCode.Byte);
				writer.Write ((byte) o);
				return;
			}
			 if (o is sbyte) {
				writer.Write ((byte) FastTypeCode.SByte);
				writer.Write ((sbyte) o);
				return;
			}
			// BinaryWriter writes a char in the writer's encoding, so its byte length varies and
			// the reader must use the same encoding.
			if (o is char) {
				writer.Write ((byte) FastTypeCode.Char);
				writer.Write ((char) o);
				return;
			}
			// Strings are written with a 7-bit encoded length prefix ahead of their encoded bytes.
			if (o is string) {
				writer.Write ((byte) FastTypeCode.String);
				writer.Write ((string) o);
				return;
			}
			if (o is short) {
				writer.Write ((byte) FastTypeCode.Int16);
				writer.Write ((short) o);
				return;
			}
			if (o is ushort) {
				writer.Write ((byte) FastTypeCode.UInt16);
				writer.Write ((ushort) o);
				return;
			}
			if (o is int) {
				writer.Write ((byte) FastTypeCode.Int32);
				writer.Write ((int) o);
				return;
			}
			if (o is uint) {
				writer.Write ((byte) FastTypeCode.UInt32);
				writer.Write ((uint) o);
				return;
			}
			if (o is long) {
				writer.Write ((byte) FastTypeCode.Int64);
				writer.Write ((long) o);
				return;
			}
			if (o is ulong) {
				writer.Write ((byte) FastTypeCode.UInt64);
				writer.Write ((ulong) o);
				return;
			}
			if (o is float) {
				writer.Write ((byte) FastTypeCode.Single);
				writer.Write ((float) o);
				return;
			}
			if (o is double) {
				writer.Write ((byte) FastTypeCode.Double);
				writer.Write ((double) o);
				return;
			}
			if (o is decimal) {
				writer.Write ((byte) FastTypeCode.Decimal);
				writer.Write ((decimal) o);
				return;
			}
			if (o is Array array) {
                writer.Write ((byte) FastTypeCode.Array);
				SerializeArray (writer, array, graph);
				return;
			}
			// Enums are not primitive, so they are caught here. The enum type is written, then the
			// underlying integral value as its own tagged value, e.g. a byte-backed member with
			// value 3 becomes tag 16, the type, tag 3, byte 3.
			if (o is Enum) {
				writer.Write ((byte) FastTypeCode.Enum);
				SerializeType (writer, o.GetType());
				SerializeValue (writer, Convert.ChangeType (o, Enum.GetUnderlyingType (o.GetType())));
				return;
			}
			if (o is Type type) {
				writer.Write ((byte) FastTypeCode.Type);
				SerializeType (writer, type);
				return;
			}
			// The only primitives not handled above are IntPtr and UIntPtr, which end here with an
			// exception.
			if (o.GetType().IsPrimitive)
                throw new InvalidOperationException ("Don't know how to serialize " + o.GetType().FullName);
			
			// Try other types
			if (o is ISerializable ser) {
                writer.Write ((byte) FastTypeCode.ISerializable);
				SerializeISerializable (writer, ser, graph);
				return;
			}
			// Reached only by objects that are not ISerializable; inherit is false, so the
			// attribute must be declared on the type itself.
			if (HasSerializableAttributeWithCache (o.GetType()))
			{
                writer.Write ((byte) FastTypeCode.SerializableAttribute);
				SerializeAttributedObject (writer, o, graph);
				return;
			}
			 
			throw new InvalidOperationException ("Don't know how to serialize " + o.GetType().FullName);
		}
		
		public object DeserializeValue (BinaryReader reader, Type expectedType = null) {
			return DeserializeValueInternal (reader, expectedType, new DeserializationGraph ());
		}
		
		object DeserializeValueInternal (BinaryReader reader, Type expectedType, DeserializationGraph graph) {
			var ft        = (FastTypeCode) reader.ReadByte();

			// The tag byte alone decides what is read; any byte without a case, including 18 and
			// 22, ends in the exception below.
			switch (ft) {
				case FastTypeCode.Null:
					return null;
				case FastTypeCode.False:
					return false;
				case FastTypeCode.True:
					return true;
				case FastTypeCode.Byte:
					return reader.ReadByte();
				case FastTypeCode.SByte:
					return reader.ReadSByte();
				case FastTypeCode.Char:
					return reader.ReadChar();
				case FastTypeCode.Int16:
					return reader.ReadInt16();
				case FastTypeCode.UInt16:
					return reader.ReadUInt16();
				case FastTypeCode.Int32:
					return reader.ReadInt32();
				case FastTypeCode.UInt32:
					return reader.ReadUInt32();
				case FastTypeCode.Int64:
					return reader.ReadInt64();
				case FastTypeCode.UInt64:
					return reader.ReadUInt64();
				case FastTypeCode.Single:
					return reader.ReadSingle();
				case FastTypeCode.Double:
					return reader.ReadDouble();
				case FastTypeCode.Decimal:
					return reader.ReadDecimal();
				case FastTypeCode.String:
					return reader.ReadString();
				case FastTypeCode.Enum:
					// The underlying value is read as its own tagged primitive and boxed back into
					// the enum type by Enum.ToObject.
					var enumType = DeserializeType (reader);
					var utResult = DeserializeValueInternal (reader, null, graph);
					return Enum.ToObject (enumType, utResult);
				case FastTypeCode.Type:
					return DeserializeType (reader);
				case FastTypeCode.Array:
					return DeserializeArray (reader, graph, false);
				case FastTypeCode.FastSerializable:
					return DeserializeFastSerializable (reader);
				case FastTypeCode.ISerializable:
					return DeserializeISerializable (reader, graph);
				case FastTypeCode.SerializableAttribute:
					return DeserializeAttributedObject (reader, graph);
			}

			throw new InvalidOperationException ("Unrecognized typecode");
		}
		
		#endregion

		#region Core serialization/deserialization methods

		/// <summary>
		/// Always writes marker 2, so DeserializeType takes the name path; e.g.
		/// QuaneniaSoftware.SyntaxEditor.Foo from this assembly is stored as ~~.Foo, while a type
		/// from another assembly keeps its assembly-qualified name.
		/// </summary>
		public void SerializeType (BinaryWriter writer, Type t) {
			writer.Write ((byte) 2);		// see Module.ResolveType
			writer.Write (t.Assembly == _thisAssembly || t.Assembly == _coreAssembly ? t.FullName.Replace ("QuaneniaSoftware.SyntaxEditor.", "~~.") : t.AssemblyQualifiedName);
		}
		
		/// <summary>
		/// Marker 1 means a metadata token resolved against _module; any other marker is followed
		/// by a name resolved through the cache, which throws if the name cannot be resolved.
		/// </summary>
		public Type DeserializeType (BinaryReader reader) {
			if (reader.ReadByte() == 1)
				return _module.ResolveType (reader.ReadInt32());

			return ResolveTypeWithCache (reader.ReadString(), throwIfNull:true);
		}
		
		/// <summary>
		/// The declaring type is always stored by assembly-qualified name. With
		/// AllowMismatchedAssemblies false, only the metadata token follows; otherwise the name and
		/// parameter types follow, so the method is found by signature rather than by token.
		/// </summary>
		public void SerializeMethod (BinaryWriter writer, MethodInfo mi) {
			writer.Write ((byte) 2);	// see Module.ResolveMethod
            writer.Write (mi.DeclaringType.AssemblyQualifiedName);

            if (AllowMismatchedAssemblies == false) {
    			writer.Write (mi.MetadataToken);
            }
            else {
    			writer.Write (mi.Name);
    			var parameters = mi.GetParameters();
    			writer.Write (parameters.Length);
    			
    			foreach (var p in parameters)
    				SerializeType (writer, p.ParameterType);
            }
		}

		/// <summary>
		/// The stream does not record which form SerializeMethod used, so AllowMismatchedAssemblies
		/// must hold the same value on both ends, or the fields that follow are misread.
		/// </summary>
		public MethodBase DeserializeMethod (BinaryReader reader) {
			if (reader.ReadByte() == 1) {
				var token = reader.ReadInt32();
				return _module.ResolveMethod (token);
			}
			
			var typeName = reader.ReadString();
			var type = ResolveTypeWithCache (typeName, throwIfNull:true);
			
			if (AllowMismatchedAssemblies == false)
				return type.Module.ResolveMethod (reader.ReadInt32());

			var name = reader.ReadString();
			var count = reader.ReadInt32();
			var paramType = Enumerable.Range (0, count).Select (_ => DeserializeType (reader)).ToArray();

			// The lookup covers instance and static, public and non-public methods with that name
			// and exact parameter types; no match throws, with the signature in the message.
			var mi = type.GetMethod (name, Flags | BindingFlags.Static, null, paramType, null);
			
			if (mi == null)
				throw new InvalidOperationException ("Cannot resolve method " + name + " " + string.Join (",", paramType.Select (t => t.ToString())) + " in type " + typeName + ".");

			return mi;
		}
		
		/// <summary>
		/// For int[] { 5, 7 }, after the Array tag comes a reference ID such as 1 and false, then
		/// marker 2 with "System.Int32", then length 2, then tag 8 with 5 and tag 8 with 7; every
		/// element carries its own tag, so an object[] can mix types.
		/// </summary>
		public void SerializeArray (BinaryWriter writer, Array array, SerializationGraph graph) {
			if (SerializeObjectRef (writer, array, graph)) return;
		
			SerializeType (writer, array.GetType().GetElementType());
			writer.Write (array.Length);
			
			for (var i = 0; i < array.Length; i++)
				SerializeValueInternal (writer, array.GetValue (i), graph);
		}
		
		/// <summary>
		/// The array is registered under its ID before its elements are read, so an element that
		/// refers back to it resolves to the same instance; with isList, the array is copied into a
		/// List of its element type through dynamic dispatch and is not registered.
		/// </summary>
		public object DeserializeArray (BinaryReader reader, DeserializationGraph graph, bool isList) {
			object result = DeserializeObjectRef (reader, graph, out var id);
			if (result != null) return result;

			var type   = DeserializeType (reader);
			var length = reader.ReadInt32();
			var array  = Array.CreateInstance (type, length);
			if (!isList && id > 0) graph.AddObject (id, array);
			
			for (var i = 0; i < length; i++)
				array.SetValue (DeserializeValueInternal (reader, null, graph), i);
			
			var aResult = (object) array;
			
			if (isList)
				aResult = Enumerable.ToList ((dynamic) array);

			return aResult;
		}

		/// <summary>
		/// State is captured through GetObjectData, then the member count is written, followed by
		/// each member's name, declared type and tagged value.
		/// </summary>
		public void SerializeISerializable (BinaryWriter writer, ISerializable ser, SerializationGraph graph) {
			if (SerializeObjectRef (writer, ser, graph)) return;

			SerializeType (writer, ser.GetType());

			var si = new SerializationInfo (ser.GetType(), _serializationConverter);
			ser.GetObjectData (si, _streamingContext);

			writer.Write (si.MemberCount);
			
			var e = si.GetEnumerator();
			while (e.MoveNext()) {
				var cur = e.Current;
				writer.Write (cur.Name);
				SerializeType (writer, cur.ObjectType);
				SerializeValueInternal (writer, cur.Value, graph);
			}
		}

		/// <summary>
		/// The object exists only after its constructor runs, so it is added to the graph after all
		/// its members have been read.
		/// </summary>
		public object DeserializeISerializable (BinaryReader reader, DeserializationGraph graph) {
			object result = DeserializeObjectRef (reader, graph, out var id);
			if (result != null) return result;

			var type       = DeserializeType (reader);
			var memberCount = reader.ReadInt32();
			var si          = new SerializationInfo (type, _serializationConverter);

			for (var i = 0; i < memberCount; i++) {
				var name      = reader.ReadString();
				var valueType = DeserializeType (reader);
				var value     = DeserializeValueInternal (reader, null, graph);
				si.AddValue (name, value, valueType);
			}
			
			// The constructor must take (SerializationInfo, StreamingContext) and may be
			// non-public; if none is found, SerializationException is thrown. A result
			// implementing IDeserializationCallback is then notified with a null sender.
			var constructor = type.GetConstructor (Flags, null, new [] { typeof (SerializationInfo), typeof (StreamingContext) }, null);
			if (constructor == null)
				throw new SerializationException ("Cannot find (SerializationInfo,StreamingContext) constructor on type " + type.FullName + ".");

			result = constructor.Invoke (new object[] { si, _streamingContext  });

			
			if (result is IDeserializationCallback cb)
				cb.OnDeserialization (null);
			
			if (id > 0)
				graph.AddObject (id, result);

			return result;
		}
		
		/// <summary>
		/// No reference ID is read here; the type's constructor taking a BinaryReader reads the
		/// rest of the value from the stream itself.
		/// </summary>
		public object DeserializeFastSerializable (BinaryReader reader) {
		    var type = DeserializeType (reader);

		    return type.GetConstructor (Flags, null, new [] { typeof (BinaryReader) }, null).Invoke (new object[] { reader });
		}
		
		// Memoized
		static bool HasSerializableAttribute (Type t) => Attribute.GetCustomAttribute (t, typeof (SerializableAttribute), false) != null;
		/// <summary>
		/// Memoized per type and shared by all serializer instances; entries are never evicted.
		/// </summary>
		static readonly Func<Type, bool> HasSerializableAttributeWithCache = Memoizer.Memoize < Type, bool > (HasSerializableAttribute);
		
		/// <summary>
		/// Fields written for [Serializable] objects: instance fields of any visibility returned by
		/// GetFields, minus those marked NonSerialized. GetFields does not return private fields
		/// declared on base types.
		/// </summary>
		static FieldInfo[] GetSerializableFields (Type type) => type.GetFields (Flags).Where (f => Attribute.GetCustomAttribute (f, typeof (NonSerializedAttribute)) == null).ToArray();

		static readonly Func < Type, FieldInfo[] > GetSerializableFieldsWithCache = Memoizer.Memoize < Type, FieldInfo[] > (GetSerializableFields);

		/// <summary>
		/// Reading looks fields up by name among all instance fields, NonSerialized ones included,
		/// to match the names written by SerializeAttributedObject.
		/// </summary>
		static Dictionary<string, FieldInfo> GetFieldsDict(Type type) =>
			type.GetFields (Flags).ToDictionary (x => x.Name, x => x);

		static readonly Func<Type, Dictionary<string, FieldInfo>> GetFieldsDictWithCache = Memoizer.Memoize < Type, Dictionary<string, FieldInfo>> (GetFieldsDict);

		/// <summary>
		/// Returns the first method carrying the given callback attribute, or null; callers invoke
		/// it with ?. so a type without the callback is simply skipped.
		/// </summary>
		static MethodInfo GetAttributedMethod (Type type, Type attributeType) => type.GetMethods (Flags).FirstOrDefault (m => Attribute.GetCustomAttribute (m, attributeType) != null);

		static readonly Func<Type, Type, MethodInfo> GetAttributedMethodWithCache = Memoizer.Memoize < Type, Type, MethodInfo> (GetAttributedMethod);

		// Memoized
		static Type ResolveTypeWithCache (string typeName, bool throwIfNull) {
			// A name that resolves to null is cached as null too, so a failed lookup is not
			// retried; throwIfNull turns that null into an exception.
			var result =  _resolveTypeWithCache (typeName);
			if (throwIfNull && result == null)
				throw new InvalidOperationException ("Cannot resolve type " + typeName + ".");
			return result;
		}
			
		static readonly Func<string, Type> _resolveTypeWithCache = Memoizer.Memoize < string, Type > (ResolveType);
		
		static Type ResolveType (string name) {
			// The ~~. prefix written by SerializeType is expanded. The name is then split at the
			// first comma after the last ']', so commas inside generic arguments are ignored, e.g.
			// "System.Collections.Generic.List`1[[System.Int32, mscorlib]], mscorlib" yields the
			// assembly name "mscorlib".
			name = name.Replace ("~~.", "QuaneniaSoftware.SyntaxEditor.");
			var ix = name.IndexOf (',', name.LastIndexOf (']') + 1);
			// With no assembly part, Type.GetType searches the calling assembly and the core
			// library, matching the short names SerializeType writes.
			if (ix == -1) return Type.GetType (name);

			var assemblyFullName = name.Substring (ix + 1).Trim();

			// Through the cache, Assembly.Load runs once per assembly name, and the type is then
			// looked up by name within that assembly.
			var assembly = _getFrameworkAssemblyWithCache (assemblyFullName);

			if (assembly != null) {
				var typeName = name.Substring (0, ix);
				return assembly.GetType (typeName);
			}
			
			return Type.GetType (name);
		}
		
		static readonly Func<string, Assembly> _getFrameworkAssemblyWithCache = Memoizer.Memoize < string, Assembly > (GetFrameworkAssembly);

		static Assembly GetFrameworkAssembly (string fullName) => Assembly.Load (fullName);

		#endregion
	}

	// Helper classes to keep track of which objects we have serialized

	partial class FastSerializer {
		/// <summary>
		/// Instance members of any visibility; Static is added explicitly where static methods are
		/// wanted.
		/// </summary>
		const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		
		/// <summary>
		/// Assigns IDs to objects in first-seen order starting at 1, leaving 0 to mean untracked;
		/// e.g. objects A, B, A get 1, 2, then 1 with alreadyThere true. Keys are compared with the
		/// objects' own Equals and GetHashCode.
		/// </summary>
		public class SerializationGraph {
			Dictionary<object, int> _objects;
			Dictionary<object, int> Objects => _objects ?? (_objects = new Dictionary<object, int> ());
			public int GetObjectID (object obj, out bool alreadyThere) {
				alreadyThere = Objects.TryGetValue (obj, out var result);

				if (!alreadyThere)
					Objects [obj] = result = Objects.Count + 1;

				return result;
			}
		}

		/// <summary>
		/// Maps IDs back to rebuilt objects; GetObject throws KeyNotFoundException for an ID that
		/// was never added.
		/// </summary>
		public class DeserializationGraph {
			Dictionary<int, object> _objects;
			Dictionary<int, object> Objects => _objects ?? (_objects = new Dictionary<int, object> ());
			public object GetObject (int id) => Objects [id];
			public void AddObject (int id, object o) => Objects [id] = o;
		}
	}
	
	partial class FastSerializer {
		/// <summary>
		/// OnSerializing runs before any field is read, and OnSerialized runs after all fields are
		/// written; each field goes out as its name followed by its tagged value.
		/// </summary>
		public void SerializeAttributedObject (BinaryWriter writer, object node, SerializationGraph graph) {
			if (SerializeObjectRef (writer, node, graph)) return;

			var nodeType = node.GetType();
			GetAttributedMethodWithCache (nodeType, typeof (OnSerializingAttribute))?.Invoke (node, new object [] { _streamingContext});

			SerializeType (writer, nodeType);

			var fields = GetSerializableFieldsWithCache (nodeType);
			writer.Write (fields.Length);

			foreach (var field in fields) {
				writer.Write (field.Name);
				SerializeValueInternal (writer, field.GetValue (node), graph);
			}

			GetAttributedMethodWithCache (nodeType, typeof (OnSerializedAttribute))?.Invoke (node, new object[] { _streamingContext });
		}
	
		/// <summary>
		/// The object is created without running a constructor and is registered before its fields
		/// are read, so fields that point back to it, directly or through a cycle, resolve to this
		/// instance.
		/// </summary>
		public object DeserializeAttributedObject (BinaryReader reader, DeserializationGraph graph) {
			object result = DeserializeObjectRef (reader, graph, out var id);
			if (result != null) return result;
		
			result = FormatterServices.GetUninitializedObject (DeserializeType (reader));
			
			if (id > 0)
				graph.AddObject (id, result);
			
			var nodeType = result.GetType();
			GetAttributedMethodWithCache (nodeType, typeof (OnDeserializingAttribute))?.Invoke (result, new object[] { _streamingContext });

			var fieldsDict = GetFieldsDictWithCache (nodeType);

			var count = reader.ReadInt32();
			for (var i = 0; i < count; i++) {
				var name  = reader.ReadString();
				var value = DeserializeValueInternal (reader, null, graph);
				// Each value is read even when no field of that name exists, keeping the stream
				// aligned; unknown names are dropped, and fields absent from the stream keep their
				// default values.
				if (fieldsDict.TryGetValue (name, out var field))
					field.SetValue (result, value);
			}

			GetAttributedMethodWithCache (nodeType, typeof (OnDeserializedAttribute))?.Invoke (result, new object[] { _streamingContext });
			
			return result;
		}
		
		#region Serializing/deserializing by instance
		
		/// <summary>
		/// Value types write ID 0 only and are never shared. Reference types write their ID and
		/// whether it was seen before; a true return tells the caller the object was already
		/// written and nothing more follows.
		/// </summary>
		bool SerializeObjectRef (BinaryWriter writer, object obj, SerializationGraph graph) {
			if (obj.GetType().IsValueType) {
				writer.Write ((int) 0);
				return false;
			}

			writer.Write (graph.GetObjectID (obj, out var alreadyThere));
			writer.Write (alreadyThere);
			
			return alreadyThere;
		}

		/// <summary>
		/// ID 0 returns null without reading a flag. Otherwise a true flag returns the earlier
		/// object, while null with a non-zero ID tells the caller to read the full object and
		/// register it under that ID.
		/// </summary>
		object DeserializeObjectRef (BinaryReader reader, DeserializationGraph graph, out int id) {
			id = reader.ReadInt32();

			if (id == 0) return null;

			return reader.ReadBoolean() ? graph.GetObject (id) : null;
		}
		
		#endregion
	}
}
