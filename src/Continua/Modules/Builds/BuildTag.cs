namespace Continua.Modules.Builds
{
	/// <summary>
	/// Build tag.
	/// </summary>
	public class BuildTag
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="BuildTag"/> class.
		/// </summary>
		public BuildTag() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="BuildTag"/> class.
		/// </summary>
		/// <param name="name">Name.</param>
		/// <param name="build">Build.</param>
		/// <param name="type">Type.</param>
		public BuildTag(string name, Build build, BuildTagType type)
		{
			// Build must not be null, because its Configuration is read below and a null build
			// throws NullReferenceException.
			Name = name;
			Type = type;
			Build = build;
			// The configuration is copied from the build when the tag is created, which keeps the
			// tag's configuration the same as its build's at that moment. Setting Build later does
			// not update Configuration.
			Configuration = build.Configuration;
		}

		/// <summary>
		/// Gets or sets the identifier.
		/// </summary>
		/// <value>
		/// The identifier.
		/// </value>
		public virtual System.Guid Id { get; set; }

		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		/// <value>
		/// The name.
		/// </value>
		[System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = false)]
		[System.ComponentModel.DataAnnotations.StringLength(128)]
		public virtual string Name { get; set; }

		/// <summary>
		/// Gets or sets the type.
		/// </summary>
		/// <value>
		/// The type.
		/// </value>
		public virtual BuildTagType Type { get; set; }

		/// <summary>
		/// Gets or sets the Build identifier.
		/// </summary>
		/// <value>
		/// The Build identifier.
		/// </value>
		[System.ComponentModel.DataAnnotations.Required]
		public virtual Build Build { get; set; }

		/// <summary>
		/// Gets or sets the Configuration.
		/// </summary>
		/// <value>
		/// The Configuration.
		/// </value>
		[System.ComponentModel.DataAnnotations.Required]
		public virtual Configuration Configuration { get; set; }
	}
}
