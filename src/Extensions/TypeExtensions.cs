namespace QuaraNo.Common.Extensions;

public static class TypeExtensions {
	/// <summary>
	/// The underlying type of a Nullable; any other type unchanged.
	/// </summary>
	public static Type NormalizeFieldType (this Type type) {
		return Nullable.GetUnderlyingType (type) ?? type;
	}
}
