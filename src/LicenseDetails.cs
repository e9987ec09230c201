/*
 * A System.ComponentModel license holding only a key, a seat quantity and a license name, all set
 * once in the constructor; disposing it releases nothing.
 */
using System.ComponentModel;

internal class LicenseDetails : License
{
	private string m_key;
	private int m_quantity;
	private string m_licenseName;

	public LicenseDetails(string key, int quantity, string licenseName)
	{
		m_key = key;
		m_quantity = quantity;
		m_licenseName = licenseName;
	}

	public override string LicenseKey => m_key;

	public string LicenseName
	{
		get
		{
			return m_licenseName;
		}
	}

	public int Quantity
	{
		get
		{
			return m_quantity;
		}
	}

	public override void Dispose()
	{
	}
}
