/*
 * Builds the WPF pieces for a coating shop screen: badges for RAL codes and for batch and item
 * statuses, detail cards for customer, receipt, batch and nonconformity records, and dashboard
 * tables. Each card or panel reads records through Uygulama and Kh helpers, formats values with
 * Tr, and wires its buttons to Gezgin navigation or printing. Price and cost figures appear only
 * when Kh.FiyatGorur or Kh.MaliyetGorur allows them. The static members hold only lookup tables,
 * and each call builds new elements.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;
using static CY.Arayuz.Ui;
using Media = System.Windows.Media;
namespace KaplamaHanePro;
/// <summary>Kaplama hanesine özgü arayüz yardımcıları: RAL ve durum rozetleri, detay kartları ve panolar.</summary>
public static class KhArayuz
{
/// <summary>
/// Used so the line-plan batch count is formatted without the current culture's rules.
/// </summary>
static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
/// <summary>
/// Keys are stored batch status values. PartiDurumRozeti shows the raw key for any status not
/// listed here.
/// </summary>
public static readonly IReadOnlyDictionary<string, string> PartiDurumAd =
		new Dictionary<string, string>
		{
			["planlandi"] = "Planlandı", ["islemde"] = "İşlemde",
			["kalite_bekliyor"] = "Kalite bekliyor", ["tamamlandi"] = "Tamamlandı", ["iptal"] = "İptal",
		};
/// <summary>
/// Gives each key in PartiDurumAd a badge color name. A key missing here gets "gri" in
/// PartiDurumRozeti, so both maps need the same keys.
/// </summary>
public static readonly IReadOnlyDictionary<string, string> PartiDurumRenk =
		new Dictionary<string, string>
		{
			["planlandi"] = "mavi", ["islemde"] = "turkuaz",
			["kalite_bekliyor"] = "mor", ["tamamlandi"] = "yesil", ["iptal"] = "gri",
		};
/// <summary>RAL kodu: mümkünse paletle boyanmış pastil, bilinmiyorsa yalnızca kod yazısı.</summary>
public static UIElement RalRozet(object ral)
		{
			// The value is trimmed so that a whitespace-only code is treated as empty.
			string kod = Cevir.Metin(ral).Trim();
			if (kod.Length == 0) return Yazi("—", true);
			// A null result from Kh.RalHex means no color is known for the code, so only the code
			// text is shown.
			string? hex = Kh.RalHex(kod);
			return hex is not null ? RenkliAd(hex, kod) : Yazi(kod);
		}
public static UIElement KalemDurumRozeti(object? durum)
		{
			string d = Cevir.Metin(durum);
			// An unknown status shows its raw key as the label and "gri" as the color, so "x"
			// becomes Rozet("x", "gri").
			return Rozet(Kh.KalemDurum.GetValueOrDefault(d, d),
				Kh.KalemRenk.GetValueOrDefault(d, "gri"));
		}
public static UIElement PartiDurumRozeti(object? durum)
		{
			string d = Cevir.Metin(durum);
			return Rozet(PartiDurumAd.GetValueOrDefault(d, d),
				PartiDurumRenk.GetValueOrDefault(d, "gri"));
		}
/// <summary>
/// Right-aligned form of IkiSatir, used for money cells in tables.
/// </summary>
public static StackPanel SagIkiSatir(string ust, string? alt, bool kalin = false, string? altRengi = null)
		{
			StackPanel p = IkiSatir(ust, alt, kalin, altRengi);
			p.HorizontalAlignment = HorizontalAlignment.Right;
			// Both the element alignment and the text alignment are set, so each line lines up on
			// the right edge.
			foreach (TextBlock t in p.Children.OfType<TextBlock>())
			{
				t.HorizontalAlignment = HorizontalAlignment.Right;
				t.TextAlignment = TextAlignment.Right;
			}
			return p;
		}
/// <summary>Bekleme: 7+ kırmızı, 3+ sarı, altı sade.</summary>
public static object BeklemeRozeti(int gun)
		{
			// For example, 9 days gives a red badge and 5 days a yellow one. Below 3, including
			// negative values, a plain string is returned instead of a badge.
			if (gun >= 7) return Rozet(gun + " gün", "kirmizi");
			if (gun >= 3) return Rozet(gun + " gün", "sari");
			return gun + " gün";
		}
public static WrapPanel Satir(params UIElement?[] ogeler)
		{
			WrapPanel p = new();
			foreach (UIElement? o in ogeler)
			{
				// Null entries are skipped, so callers can pass an optional button such as a null
				// WhatsappButon result directly.
				if (o is null) continue;
				if (o is FrameworkElement f) f.Margin = new Thickness(0, 4, 8, 4);
				if (o is FrameworkElement f2) f2.VerticalAlignment = VerticalAlignment.Center;
				p.Children.Add(o);
			}
			return p;
		}
public static Button? WhatsappButon(string etiket, string? telefon, string mesaj,
			string tur = "ikincil", Action? once = null)
		{
			// Kh.Whatsapp returns null when no link can be built, and then no button is made.
			string? wa = Kh.Whatsapp(telefon, mesaj);
			if (wa is null) return null;
			// The optional once callback runs before the link is opened.
			return Ui.Buton(etiket, tur, "whatsapp", () => { once?.Invoke(); Ileti.Baglanti(wa); });
		}
// =================================================== KARTLAR
public static object CariDetay(Kayit k, Uygulama app)
		{
			long id = k.Id;
			(long adet, decimal kg) = Kh.CariIcerideki(app, id);
			List<UIElement> o =
			[
				Ui.Istatistik("İçerideki müşteri malı", Tr.SayiBicim(adet, 0) + " adet", "depo", "mavi",
					Tr.SayiBicim(kg, 0) + " kg"),
			];
			// Balance, unbilled shipments and risk tiles are added only for users allowed to see
			// prices.
			if (Kh.FiyatGorur(app))
			{
				decimal bakiye = Kh.CariBakiye(app, id);
				decimal fat = Kh.CariFaturalanmamis(app, id);
				decimal limit = k.Ondalik("risk_limiti");
				o.Add(Ui.Istatistik("Cari bakiye", Tr.ParaBicim(bakiye), "cuzdan",
					bakiye > 0 ? "turuncu" : "yesil",
					limit > 0 ? "Risk limiti: " + Tr.ParaBicim(limit) : null));
				o.Add(Ui.Istatistik("Faturalanmamış sevk", Tr.ParaBicim(fat), "fis",
					fat > 0 ? "sari" : "gri", "KDV hariç"));
				if (limit > 0)
				{
					// Falls back to a 20 percent VAT rate when the sector setting is missing.
					decimal kdv = app.SektorAyarOndalik("kdv_orani", 20);
					// Unbilled shipments are VAT-exclusive, so they are grossed up before being
					// added to the balance. For example, a balance of 40,000, unbilled 10,000, VAT
					// 20 and limit 100,000 give (40,000 + 12,000) / 100,000 × 100 = 52, shown
					// green. A result of 90 or more turns red. The limit > 0 check prevents
					// division by zero.
					decimal oran = (bakiye + fat * (1 + kdv / 100m)) / limit * 100m;
					o.Add(Ui.Istatistik("Risk kullanımı", "%" + Tr.SayiBicim(oran, 0), "kalkan",
						oran >= 90 ? "kirmizi" : "yesil"));
				}
			}
			Button mutabakat = Ui.Buton("Müşteri malı mutabakatı", "ikincil", "terazi",
				() => Gezgin.Rapor("mutabakat", new { cari = id }));
			Button? wa = WhatsappButon("WhatsApp", Kh.CariTelefon(k),
				"Merhaba " + Kh.CariKisaAd(k) + ", ", "hayalet");
			return Bolum("Özet", Ui.Dikey(10,
				Ui.Izgara(o, sutun: 2, yatay: 10),
				Satir(mutabakat, wa)));
		}
public static object KabulDetay(Kayit k, Uygulama app)
		{
			// Loads the receipt's line items, one row per barcode.
			List<Kayit> kalemler = app.Kalemler("kabul", k.Id);
			bool fiyat = Kh.FiyatGorur(app);
			List<TabloSutunu> s =
			[
				new("Barkod"), new("Parça", false, "2*"), new("RAL"), new("Adet", true),
				new("Bekleyen", true), new("İşlenen", true), new("Hazır", true),
				new("Sevk", true), new("Fire", true), new("Durum"),
			];
			// The price column is added under the same flag that appends the amount cell in each
			// row, so column and cell counts stay equal.
			if (fiyat) s.Add(new TabloSutunu("Tutar", true));
			List<IEnumerable<object?>> satirlar = kalemler.Select(r =>
			{
				List<object?> o =
				[
					Kalin(r.Metin("barkod")), r.Metin("parca_tanimi"),
					KhArayuz.RalRozet(r["ral_kodu"]), Tr.SayiBicim(r["adet"], 0),
					Tr.SayiBicim(r["bekleyen_adet"], 0), Tr.SayiBicim(r["islenen_adet"], 0),
					Tr.SayiBicim(r["hazir_adet"], 0), Tr.SayiBicim(r["sevk_adet"], 0),
					Tr.SayiBicim(r["fire_adet"], 0), KhArayuz.KalemDurumRozeti(r["kalem_durum"]),
				];
				if (fiyat) o.Add(SagIkiSatir(Tr.ParaBicim(r["tutar"]), r.Metin("fiyat_notu")));
				return (IEnumerable<object?>)o;
			}).ToList();
			TabloGorunumu tablo = Tablo(s, satirlar, dokunma: null, bosIleti: "Kalem yok",
				sayfalansin: true);
			// The total piece count feeds both the summary line and the WhatsApp message.
			long toplam = kalemler.Sum(r => r.Tam("adet"));
			var ozet = Ui.Ipucu(
				"Toplam " + Tr.SayiBicim(toplam, 0) + " adet · "
				+ Tr.SayiBicim(k["kalem_toplam_kg"], 0) + " kg · "
				+ Tr.SayiBicim(k["toplam_m2"], 1) + " m²"
				+ (fiyat ? " · tahmini tutar " + Tr.ParaBicim(k["tahmini_tutar"]) + " + KDV" : string.Empty));
			// Müşteriye malın teslim alındığını bildiren hazır mesajlı WhatsApp düğmesi.
			Kayit? cari = k.Bos("cari_id") ? null : app.Bul("cari", k.Tam("cari_id"));
			Button? wa = null;
			if (cari is not null)
			{
				string msj = "Sayın " + Kh.CariKisaAd(cari) + ", " + k.Metin("kabul_no")
					+ " numaralı kabulle " + Tr.SayiBicim(toplam, 0) + " adet malınız "
					+ Tr.TarihBicim(k["kabul_tarihi"]) + " tarihinde teslim alınmıştır. Termin: "
					+ Tr.TarihBicim(k["termin_tarihi"]) + ". " + app.Ayar("firma_adi", "");
				wa = WhatsappButon("WhatsApp: malınız teslim alındı", Kh.CariTelefon(cari), msj);
			}
			return Bolum("Kalem takibi (barkod bazında)", Ui.Dikey(10, tablo, ozet, Satir(wa,
				Ui.Buton("Kabul fişi", "hayalet", "yazdir", () => Gezgin.Yazdir("kabul", k.Id, "kabul-fisi")),
				Ui.Buton("Barkod etiketleri", "hayalet", "etiket",
					() => Gezgin.Yazdir("kabul", k.Id, "barkod-etiketleri")))));
		}
public static object PartiDetay(Kayit k, Uygulama app)
		{
			// Zinc pickup percentages outside this 3–12 band are flagged red.
			const int cinkoAlt = 3, cinkoUst = 12;
			List<UIElement> o =
			[
				Ui.Istatistik("Yük", Tr.SayiBicim(k["toplam_adet"], 0) + " adet", "katman", "mavi",
					Tr.SayiBicim(k["toplam_m2"], 1) + " m² · " + Tr.SayiBicim(k["toplam_kg"], 0) + " kg"),
				Ui.Istatistik("Doluluk",
					k["doluluk_yuzde"] is null ? "—" : "%" + Tr.SayiBicim(k["doluluk_yuzde"], 0),
					"pasta", "mor", k.Tam("tahmini_sure_dk") != 0
						? "Tahmini süre " + k.Tam("tahmini_sure_dk") + " dk" : null),
			];
			if (k.Metin("islem_turu") == "toz_boya")
			{
				// The deviation threshold defaults to 15 percent. For example, a deviation of -18
				// gives |−18| = 18 > 15, which is red.
				decimal esik = app.SektorAyarOndalik("toz_sapma_esik", 15);
				decimal? sapma = k.OndalikVeyaNull("toz_sapma_yuzde");
				o.Add(Ui.Istatistik("Toz (teorik / fiili)",
					Tr.SayiBicim(k["teorik_toz_kg"], 1) + " / "
					+ (k.Ondalik("fiili_toz_kg") > 0 ? Tr.SayiBicim(k["fiili_toz_kg"], 1) : "—") + " kg",
					"damla", sapma is not null && Math.Abs(sapma.Value) > esik ? "kirmizi" : "yesil",
					sapma is not null ? "Sapma %" + Tr.SayiBicim(sapma, 1) : "Tartım girilmedi"));
			}
			if (k.Metin("islem_turu") == "sicak_daldirma_galvaniz")
			{
				decimal? zn = k.OndalikVeyaNull("cinko_alim_yuzde");
				// The pickup percentage is shown only after the exit weighing exists. Without it
				// the tile reads a dash, even when a percentage is stored. For example, 2.5 with a
				// weighing shows red.
				bool cikis = k.Ondalik("cikis_kg_tartim") > 0;
				o.Add(Ui.Istatistik("Çinko alımı", zn is not null && cikis ? "%" + Tr.SayiBicim(zn, 1) : "—",
					"olcu", zn is not null && cikis && (zn < cinkoAlt || zn > cinkoUst) ? "kirmizi" : "yesil",
					Tr.SayiBicim(k["cinko_alim_kg"], 0) + " kg"));
			}
			// One flag controls both the cost tiles and the cost breakdown list added further
			// down.
			bool mal = Kh.MaliyetGorur(app) && k["toplam_maliyet"] is not null;
			decimal? marj = null;
			if (mal)
			{
				marj = k.OndalikVeyaNull("marj_yuzde");
				o.Add(Ui.Istatistik("Maliyet / m²", Tr.ParaBicim(k["toplam_maliyet"]), "hesap", "turuncu",
					k["m2_maliyet"] is null ? null : Tr.ParaBicim(k["m2_maliyet"]) + " / m²"));
				o.Add(Ui.Istatistik("Gelir ve marj", Tr.ParaBicim(k["parti_geliri"]), "artis",
					marj is < 0 ? "kirmizi" : "yesil",
					marj is not null ? "Marj %" + Tr.SayiBicim(marj, 1) + (marj < 0 ? " — zarar eden parti" : string.Empty) : null));
			}
			StackPanel govde = Ui.Dikey(10,
				Ui.Izgara(o, sutun: 2, yatay: 10));
			if (mal)
			{
				govde.Children.Add(Ui.TanimListesi(
					("Toz", Tr.ParaBicim(k["toz_maliyet"])), ("Enerji", Tr.ParaBicim(k["enerji_maliyet"])),
					("İşçilik", Tr.ParaBicim(k["iscilik_maliyet"])),
					("Ön işlem / kimyasal", Tr.ParaBicim(k["kimyasal_maliyet"])),
					("Genel gider", Tr.ParaBicim(k["genel_gider"]))));
			}
			string olcum = Kh.PartiOlcumDurumu(app, k.Id);
			// Any result code not listed here is shown as it is.
			string olcumAd = olcum switch
			{
				"yok" => "ölçüm yok", "bekliyor" => "sonuç bekleniyor",
				"uygun" => "uygun", "uygun_degil" => "uygun değil", _ => olcum,
			};
			// The batch id is copied into a local so the button lambdas use it.
			long parti = k.Id;
			govde.Children.Add(Satir(
				Ui.Buton("Hat terminali", "ikincil", "pano",
					() => Gezgin.Sayfa("hat-terminali", new { hat = k.Tam("ekipman_id"), parti })),
				Ui.Buton("Ölçüm gir", "ikincil", "olcu",
					() => Gezgin.YeniKayit("olcum", new { parti_id = parti })),
				Ui.Buton("Uygunsuzluk bildir", "hayalet", "uyari",
					() => Gezgin.YeniKayit("uygunsuzluk", new { parti_id = parti, asama = "islem" }))));
			govde.Children.Add(Ui.Ipucu("Ölçüm durumu: " + olcumAd));
			return Bolum("Parti özeti", govde);
		}
public static object? UygunsuzlukDetay(Kayit u, Uygulama app)
		{
			// Returns null when the user may not see costs or no extra cost is recorded.
			if (!Kh.MaliyetGorur(app) || u["ek_maliyet"] is null) return null;
			return Uyari("Tahmini yeniden işlem maliyeti: "
				+ Tr.ParaBicim(u["ek_maliyet"]) + " (son 30 günün ortalama m² maliyetiyle).", "bilgi");
		}
// ============================================================== PANOLAR
public static object PanoPartiPlani(Uygulama app)
		{
			var satirlar = new List<object?[]>();
			var hatlar = new List<long>();
			// Lists production-line equipment by name. Each line becomes one row built from
			// today's non-cancelled batches.
			foreach (Kayit h in app.Listele("ekipman", new Kosul { ["uretim_hatti"] = 1 }, "ad ASC"))
			{
				var partiler = app.Listele("parti", new Kosul
					{
						["ekipman_id"] = h.Id, ["plan_tarihi"] = Tr.Bugun(), ["durum !="] = "iptal",
					});
				// Active lines with no batches today are left out. Inactive lines stay in the
				// table even when empty, so their fault or maintenance badge is visible.
				if (partiler.Count == 0 && h.Metin("durum") == "aktif") continue;
				// Batches waiting for quality checks or completed count as finished.
				int biten = partiler.Count(p => p.Metin("durum") is "kalite_bekliyor" or "tamamlandi");
				// The average uses only batches with a fill value, and shows a dash when there are
				// none.
				var doluluk = partiler.Where(p => p["doluluk_yuzde"] is not null).Select(p => p.Ondalik("doluluk_yuzde")).ToList();
				UIElement ad = Baglanti(h.Metin("ad"),
					() => Gezgin.Sayfa("parti-plani", new { hat = h.Id }));
				if (h.Metin("durum") != "aktif")
					ad = Yatay(6, ad, Rozet(h.Metin("durum") == "arizali" ? "Arızalı" : "Bakımda", "kirmizi"));
				satirlar.Add([
					ad, partiler.Count.ToString(Inv), biten + " / " + partiler.Count,
					doluluk.Count > 0 ? "%" + Tr.SayiBicim(doluluk.Average(), 0) : "—",
					Tr.SayiBicim(partiler.Sum(p => p.Ondalik("toplam_m2")), 0)]);
				// hatlar grows in step with satirlar, so a tapped row index i maps to the line id
				// in hatlar[i].
				hatlar.Add(h.Id);
			}
			return Tablo(
				[
					new TabloSutunu("Hat", false, "2*"), new TabloSutunu("Parti", true),
					new TabloSutunu("Biten", true), new TabloSutunu("Ort. doluluk", true),
					new TabloSutunu("m²", true),
				],
				satirlar,
				dokunma: i => Gezgin.Sayfa("hat-terminali", new { hat = hatlar[i] }),
				bosIleti: "Bugün için planlanmış parti yok.", sayfalansin: false);
		}
public static object PanoHazir(Uygulama app)
		{
			// For each customer this holds the total ready pieces, the longest wait in days, and
			// whether every item has been notified.
			var gruplar = new Dictionary<long, (long adet, int sure, bool tumu)>();
			var sira = new List<long>();
			foreach (Kayit r in app.Db.Satirlar(
				"SELECT kk.`id`, kk.`hazir_adet`, kk.`hazir_tarihi`, k.`cari_id`, k.`hazir_bildirimi` "
				+ "FROM `kabul_kalem` kk JOIN `kabul` k ON k.`id` = kk.`kabul_id` "
				+ "WHERE kk.`hazir_adet` > 0 AND COALESCE(k.`durum`,'') != 'iptal' "
				+ "ORDER BY kk.`hazir_tarihi` ASC"))
			{
				long cari = r.Tam("cari_id");
				if (!gruplar.TryGetValue(cari, out (long adet, int sure, bool tumu) g))
				{
					// A new group starts as "all notified". It turns false once any row has an
					// empty hazir_bildirimi.
					g = (0, 0, true);
					sira.Add(cari);
				}
				gruplar[cari] = (g.adet + r.Tam("hazir_adet"), Math.Max(g.sure, Kh.GunSay(r["hazir_tarihi"])),
					g.tumu && !r.Bos("hazir_bildirimi"));
			}
			// Keeps the 8 customers with the longest waits. OrderByDescending is stable, so equal
			// waits keep the first-seen order.
			var liste = sira.Select(c => (cari: c, g: gruplar[c])).OrderByDescending(x => x.g.sure).Take(8).ToList();
			List<object?[]> s = liste.Select(x => new object?[]
				{
					app.GorunumAdi("cari", x.cari), Tr.SayiBicim(x.g.adet, 0), BeklemeRozeti(x.g.sure),
					x.g.tumu ? Rozet("Bildirildi", "yesil") : Rozet("Bildirilmedi", "turuncu"),
				}).ToList();
			TabloGorunumu tablo = Tablo(
				[new TabloSutunu("Müşteri", false, "2*"), new TabloSutunu("Hazır adet", true),
					new TabloSutunu("Bekleme"), new TabloSutunu("WhatsApp")],
				s, dokunma: i => Gezgin.Ac("cari", liste[i].cari),
				bosIleti: "Hazır bekleyen iş yok.");
			Button teslim = Ui.Buton("Hazır işler ve teslim", "ikincil", "gonder",
				() => Gezgin.Sayfa("teslim"));
			teslim.HorizontalAlignment = HorizontalAlignment.Left;
			teslim.Margin = new Thickness(14, 0, 14, 12);
			return Ui.Dikey(10, tablo, teslim);
		}
public static object PanoUyarilar(Uygulama app)
		{
			var s = new List<object?[]>();
			// Parallel to s, so a tapped row opens the entity and id it came from.
			var hedef = new List<(string varlik, long id)>();
			// Active materials whose stock is below a positive critical level, at most 8, by name.
			foreach (Kayit l in app.Listele("malzeme", new Kosul
				{ { "aktif", 1 }, "`kritik_stok` > 0 AND `stok_miktar` < `kritik_stok`" },
				"malzeme_adi ASC", 8))
			{
				s.Add([Rozet("Kritik stok", "kirmizi"), l.Metin("malzeme_adi"),
					Tr.SayiBicim(l["stok_miktar"], 1) + " / " + Tr.SayiBicim(l["kritik_stok"], 1)
					+ " " + l.Metin("birim")]);
				hedef.Add(("malzeme", l.Id));
			}
			// Uses the same deviation setting and default as PartiDetay.
			decimal esik = app.SektorAyarOndalik("toz_sapma_esik", 15);
			// Powder-coat batches planned in the last 30 days with a recorded deviation, newest
			// first, at most 50. Only those beyond the threshold become rows.
			foreach (Kayit p in app.Listele("parti", new Kosul
				{
					["islem_turu"] = "toz_boya", ["plan_tarihi >="] = ":-30gun",
					["toz_sapma_yuzde !="] = null,
				}, "plan_tarihi DESC", 50))
			{
				if (Math.Abs(p.Ondalik("toz_sapma_yuzde")) > esik)
				{
					s.Add([Rozet("Toz sapması", "turuncu"), p.Metin("parti_no") + " " + p.Metin("ral_kodu"),
						"%" + Tr.SayiBicim(p["toz_sapma_yuzde"], 1) + " (teorik " + Tr.SayiBicim(p["teorik_toz_kg"], 1) + " kg)"]);
					hedef.Add(("parti", p.Id));
				}
				// Stops after 12 warnings in total, including stock rows. With at most 8 stock
				// rows, at least 4 deviation rows still fit.
				if (s.Count >= 12) break;
			}
			return Tablo(
				[new TabloSutunu("Uyarı"), new TabloSutunu("Kayıt", false, "2*"), new TabloSutunu("Değer", true)],
				s, dokunma: i => Gezgin.Ac(hedef[i].varlik, hedef[i].id),
				bosIleti: "Kritik stok ya da toz sapması yok.");
		}
}
