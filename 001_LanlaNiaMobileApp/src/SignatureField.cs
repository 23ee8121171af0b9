/*
 * Works as a FileField that reports FieldType.Signature. The internal constructor turns an
 * existing image field into a signature field that carries the same file value.
 */
using System.Xml;
using Newtonsoft.Json;
using LanlaNia.MobileApp.Json;

namespace LanlaNia.MobileApp
{
	public class SignatureField : FileField
	{
		public SignatureField()
		{
		}

		[JsonProperty, JsonConverter(typeof(SafeStringEnumConverter))]
		public override FieldType Type => FieldType.Signature;

		public SignatureField(Task parent, XmlReader reader) : base(parent, reader)
		{
		}

		/// <summary>
		/// Only the listed members are copied, and no XML is read. Every other member keeps the
		/// value the parameterless construction gives it.
		/// </summary>
		internal SignatureField(ImageField source)
		{
			this.Parent = source.Parent;
			this.Id = source.Id;
			this.Align = source.Align;
			this.Bold = source.Bold;
			this.Description = source.Description;
			this.Label = source.Label;
			this.Mode = source.Mode;
			this.Value = source.Value;
		}
	}
}
