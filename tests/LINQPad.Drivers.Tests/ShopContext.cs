using Microsoft.EntityFrameworkCore;

namespace LINQPad.Drivers.Tests.UserAssembly;

// A user's own DbContext, for the static driver: its assembly is this test assembly.

public class ShopContext : DbContext
{
	public ShopContext () { }
	public ShopContext (DbContextOptions<ShopContext> options) : base (options) { }

	public DbSet<Customer> Customers { get; set; }
	public DbSet<Purchase> Purchases { get; set; }

	protected override void OnConfiguring (DbContextOptionsBuilder optionsBuilder)
	{
		// Without options (schema only) the model still needs a provider.
		if (!optionsBuilder.IsConfigured) optionsBuilder.UseSqlite ("Data Source=:memory:");
	}

	protected override void OnModelCreating (ModelBuilder modelBuilder)
	{
		modelBuilder.Entity<Customer> ().ToTable ("customer");
		modelBuilder.Entity<Purchase> ().ToTable ("purchase");
		modelBuilder.Entity<Purchase> ().Property (p => p.CustomerId).HasColumnName ("customer_id");
		modelBuilder.Entity<Purchase> ().Property (p => p.ProductId).HasColumnName ("product_id");
		modelBuilder.Entity<Purchase> ().HasOne (p => p.Customer).WithMany (c => c.Purchases).HasForeignKey (p => p.CustomerId);
	}
}

public class Customer
{
	public long Id { get; set; }
	public string Name { get; set; }
	public string? Email { get; set; }
	public List<Purchase> Purchases { get; set; } = new ();
}

public class Purchase
{
	public long Id { get; set; }
	public long CustomerId { get; set; }
	public long? ProductId { get; set; }
	public int Qty { get; set; }
	public Customer Customer { get; set; }
}
