/*
 * Builds the batch-planning page for one production line and one day, and carries out its three
 * actions. Ciz reads the line and date from the page parameters and lists that day's non-cancelled
 * batches with their statistics. It also lists the line's pending items, each with a checkbox and
 * a quantity field. Olustur makes one batch from the checked rows. Otomatik groups pending items
 * by process type and RAL key and splits each group by line capacity. Sirala renumbers planned
 * batches into colour order. Each action re-reads the day's batches when clicked, and on success
 * calls back to announce changes to "parti" and "kabul" and redraw the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace KaplamaHanePro;

/// <summary>Üretim bölümü — parti planı: RAL/işlem bazlı boya şarjı, toz doluluk hesabı, renk
/// dilimleme (açıktan koyuya), toz stoğu denetimi. Bilgisayar plan önerir; sonunda insan karar
/// verir.</summary>
public static class PartiPlaniSayfasi
{
    /// <summary>
    /// Invariant culture keeps ids, counts and the yyyy-MM-dd date written into page parameters
    /// independent of the user's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Page parameters: "hat" picks the line and "tarih" the day. When "v" is "ekipman", b.Id
    /// overrides the line, so the page can be opened straight from an equipment record. Returns an
    /// empty-state card when no line can be resolved.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Fill-rate badge colours: above 100 is red, 70 to 100 is green, below 70 is yellow. For
        // example, 105 is red, 85 is green and 65 is yellow.
        var dolulukUst = 100;
        var dolulukAlt = 70;
        var hatlar = Kh.Hatlar(app);
        // A missing or non-numeric "hat" becomes 0, which the check below replaces.
        var hatId = Cevir.SayisalMi(Kh.Metin(b.Al("hat"))) ? Cevir.Tam(Kh.Metin(b.Al("hat"))) : 0L;
        if (Kh.Metin(b.Al("v")) == "ekipman" && b.Id is { } qid)
        {
            hatId = qid;
        }
        // An id of 0, or one absent from the line list, falls back to the default line.
        if (hatId == 0 || hatlar.All(h => h.Id != hatId))
        {
            hatId = Kh.VarsayilanHat(app, hatlar);
        }

        // A missing or unparseable date falls back to today.
        var tarih = Alan.TarihCoz(Kh.Metin(b.Al("tarih"))) ?? Tr.Bugun();
        var hat = hatId != 0 ? app.Bul("ekipman", hatId) : null;
        if (hat is null)
        {
            // With no line at all, offers to create an equipment record marked as a production
            // line. The page refreshes only if a record was actually created.
            return Ui.Kart(Ui.Bos("Önce Hatlar ve ekipman ekranında \"Üretim hattı\" işaretli bir hat tanımlayın.", "fabrika",
                Ui.Buton("Hat ekle", "ana", "ekle", () =>
                {
                    if (Gezgin.YeniKayit("ekipman", new { uretim_hatti = 1 }) is { })
                    {
                        b.Yenile();
                    }
                })));
        }

        // Write permission on "parti" enables the item checkboxes and shows the sort, create and
        // auto-group buttons.
        var yaz = app.Kimlik.Izin("parti", "yaz");
        // Minutes lost per colour change, read from a sector setting that defaults to 20; used for
        // every lost-time figure on the page.
        var renkDk = app.SektorAyarTam("renk_degisim_dk", 20);

        var hatSecim = Ui.Secim(null, hatlar.Select(h => new SecimOgesi(h.Id.ToString(Inv), h.Ad)), hatId.ToString(Inv));
        hatSecim.Width = 300;
        var gunGirdi = Ui.Tarih(null, Tr.TarihCoz(tarih));
        gunGirdi.Width = 150;
        var goster = Ui.Buton("Göster", "ikincil", "filtre", () =>
        {
            // Clearing first drops "v" and the id override, so after Göster the chosen line wins.
            // An empty date picker keeps the current date.
            b.Parametreler.Clear();
            b.Parametreler["hat"] = hatSecim.SeciliDeger;
            b.Parametreler["tarih"] = gunGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? tarih;
            b.Yenile();
        });
        var g = Ui.Dikey(16,
            Ui.Kart(KhArayuz.Satir(hatSecim, Ui.Yazi("Plan günü", false, 13, true), gunGirdi, goster)));
        if (hat.Metin("durum") != "aktif")
        {
            // Any status other than "aktif" is worded as arızalı when it is "arizali", otherwise
            // as bakımda.
            g.Children.Add(Ui.Uyari(hat.Metin("ad") + " şu an " + (hat.Metin("durum") == "arizali" ? "arızalı" : "bakımda") + "; bu hatta yeni parti planlanamaz.", "uyari"));
        }

        // Kept as a local function so the buttons re-query at click time. The sequence base and
        // the list given to Sirala then include batches added since drawing. Order is sira, then
        // id.
        List<Kayit> PartileriTara() => app.Listele("parti", new Kosul
        {
            ["ekipman_id"] = hatId,
            ["plan_tarihi"] = tarih,
            ["durum !="] = "iptal"
        }, "sira ASC, id ASC");

        var partiler = PartileriTara();
        // Total estimated minutes, shown as hours; 150 minutes becomes 2.5 saat.
        long dakika = 0;
        var satirlar = new List<object?[]>();
        foreach (var p in partiler)
        {
            // A null result shows "—", true a green "stok var" badge, and false a red "stok
            // yetersiz" badge.
            var toz = Kh.TozYeterli(app, p);
            dakika += p.Tam("tahmini_sure_dk");
            System.Windows.UIElement no = Ui.Kalin(p.Metin("parti_no"));
            if (!p.Bos("yeniden_islem"))
            {
                no = Ui.Yatay(6, no, Ui.Rozet("Yeniden işlem", "turuncu"));
            }
            // Copied into a local so each print button captures its own batch id.
            var pid = p.Id;
            var doluluk = p.OndalikVeyaNull("doluluk_yuzde");
            satirlar.Add(new object?[]
            {
                p.Tam("sira").ToString(Inv), no,
                p.Metin("islem_turu") == "toz_boya" ? KhArayuz.RalRozet(p["ral_kodu"]) : Kh.Islem.GetValueOrDefault(p.Metin("islem_turu"), p.Metin("islem_turu")),
                Tr.SayiBicim(p["toplam_adet"], 0), Tr.SayiBicim(p["toplam_m2"], 1), Tr.SayiBicim(p["toplam_kg"], 0),
                doluluk is { } d ? Ui.Rozet("%" + Tr.SayiBicim(d, 0), d > dolulukUst ? "kirmizi" : d >= dolulukAlt ? "yesil" : "sari") : "—",
                p.Tam("tahmini_sure_dk") == 0 ? "—" : (p.Tam("tahmini_sure_dk")) + " dk",
                toz is { } t ? Ui.Rozet(Tr.SayiBicim(p["teorik_toz_kg"], 1) + " kg · " + (t ? "stok var" : "stok yetersiz"), t ? "yesil" : "kirmizi") : "—",
                KhArayuz.PartiDurumRozeti(p["durum"]),
                Ui.SimgeButon("yazdir", "Parti föyü", () => Gezgin.Yazdir("parti", pid, "parti-foyu"))
            });
        }

        var gerekli = Kh.RenkDegisim(partiler);
        var onerilen = Kh.RenkDegisim(Kh.RenkSirala(app, partiler.Where(p => p.Metin("durum") == "planlandi")));
        // gerekli counts colour changes over all listed batches in their current order. onerilen
        // counts them for planned batches after colour sorting. The badge turns orange when the
        // current count is higher. Lost time is gerekli × renkDk, for example 3 × 20 = 60 dk.
        g.Children.Add(Ui.Izgara(new System.Windows.UIElement[]
        {
            Ui.Istatistik("Parti", partiler.Count.ToString(Inv), "katman", "mavi", Tr.TarihBicim(tarih)),
            Ui.Istatistik("Yüzey", Tr.SayiBicim(partiler.Sum(p => p.Ondalik("toplam_m2")), 0) + " m²", "olcu", "mor",
                dakika == 0 ? null : "Tahmini " + Tr.SayiBicim(dakika / 60m, 1) + " saat"),
            Ui.Istatistik("Renk değişimi", gerekli.ToString(Inv), "damla", gerekli > onerilen ? "turuncu" : "yesil",
                "Kayıp ~" + (gerekli * renkDk) + " dk")
        }, 3));
        var dugmeler = Ui.Yatay(6, yaz ? Ui.Buton("Renk sırala (açıktan koyuya)", "ikincil", "yenile",
            () => Sirala(app, PartileriTara(), renkDk, () => { KayitIslemleri.Duyur("parti", 0); KayitIslemleri.Duyur("kabul", 0); b.Yenile(); })) : null,
            Ui.Buton("Hat terminali", "hayalet", "pano", () => Gezgin.Sayfa("hat-terminali", new { hat = hatId })));
        // Row index i maps back to partiler[i] because rows were added in the same order.
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Sıra", genislik: "Auto"), new TabloSutunu("Parti", genislik: "Auto"),
            new TabloSutunu("İşlem / RAL", false, "1.4*", 120), new TabloSutunu("Adet", true, "Auto"),
            new TabloSutunu("m²", true, "Auto"), new TabloSutunu("kg", true, "Auto"),
            new TabloSutunu("Doluluk", genislik: "Auto"), new TabloSutunu("Süre", genislik: "Auto"),
            new TabloSutunu("Toz", genislik: "Auto"), new TabloSutunu("Durum", genislik: "Auto"),
            new TabloSutunu(string.Empty, genislik: "Auto")
        }, satirlar, onSatir: i => Gezgin.Ac("parti", partiler[i].Id),
            bos: "Bu gün ve hat için parti yok. Aşağıdan kalem seçerek ya da \"Otomatik grupla\" ile oluşturun.");
        g.Children.Add(Ui.Kart(tablo, hat.Metin("ad") + " · " + Tr.TarihBicim(tarih), dugmeler));

        // Ordinal ordering by type, then RAL key, then due date places same-type, same-colour
        // items next to each other.
        var bekleyenler = Kh.BekleyenKalemler(app, hat)
            .OrderBy(r => r.Metin("tur"), StringComparer.Ordinal).ThenBy(r => r.Metin("ral_anahtar"), StringComparer.Ordinal).ThenBy(r => r.Metin("termin_tarihi"), StringComparer.Ordinal).ToList();
        var bugun = Tr.Bugun();
        // Due dates are compared ordinally with these values. Before today is red, today or
        // tomorrow is orange, and anything later is plain text.
        var yarin = Tr.TarihEkle(bugun, 1, "day");
        // Holds each row's checkbox, quantity field and item id until Olustur reads them on click.
        var secimler = new List<(CheckBox sec, SayiAlani adet, long kalemId)>();
        var bsatirlar = new List<object?[]>();
        foreach (var r in bekleyenler)
        {
            var onay = r.Metin("kalem_durum") == "onay_bekliyor";
            var termin = Kh.Gun(r["termin_tarihi"]);
            // Pieces per hanger come from the part card, or 0 when the item has none.
            var askiAdet = r.Bos("parca_karti_id") ? 0 : app.Db.DegerTam("SELECT `aski_basina_adet` FROM `parca_karti` WHERE `id` = ?", r.Tam("parca_karti_id"));
            // Items awaiting approval for closed volume cannot be ticked; the tooltip gives the
            // reason.
            var sec = new CheckBox { IsEnabled = !onay && yaz, VerticalAlignment = System.Windows.VerticalAlignment.Center, ToolTip = onay ? "Kapalı hacim: onay bekliyor" : "Seç" };
            // Defaults to the full pending quantity; lowering it moves only part of the item into
            // the batch.
            var adet = Ui.Sayi(null, r.Tam("bekleyen_adet"), 0, null, false, null);
            adet.Width = 84; adet.SabitBasamak = false;
            secimler.Add((sec, adet, r.Id));
            var bsatir = new List<object?>
            {
                sec, adet, Ui.Kalin(r.Metin("barkod")), app.GorunumAdi("cari", r.Tam("cari_id")),
                Tr.Kisalt(r.Metin("parca_tanimi"), 40),
                r.Metin("tur") is "toz_boya" or "yas_boya"
                    ? Ui.Yatay(6, KhArayuz.RalRozet(r["ral_kodu"]), r.Bos("ral_grubu") || r.Metin("ral_grubu") == "standart" ? null : Ui.Yazi(Kh.RalGrup.GetValueOrDefault(r.Metin("ral_grubu"), string.Empty), true, 11.5))
                    : Ui.Yazi(Kh.Islem.GetValueOrDefault(r.Metin("tur"), r.Metin("tur"))),
                Tr.SayiBicim(r["b_m2"], 1), Tr.SayiBicim(r["b_kg"], 0),
                askiAdet <= 0 ? "—" : ((long)Math.Ceiling(r.Tam("bekleyen_adet") / (decimal)askiAdet)).ToString(Inv),
                termin.Length == 0 ? Ui.Yazi("—", true, 13, li: true)
                    : Ui.Yatay(6,
                        string.CompareOrdinal(termin, bugun) < 0 ? Ui.Rozet(Tr.TarihBicim(termin), "kirmizi") : string.CompareOrdinal(termin, yarin) > 0 ? Ui.Yazi(Tr.TarihBicim(termin), false, 13) : Ui.Rozet(Tr.TarihBicim(termin), "turuncu"),
                        r.Metin("oncelik") != "normal" ? Ui.Rozet(r.Metin("oncelik") == "acil" ? "Acil" : "Ekspres", "kirmizi") : null),
                KhArayuz.KalemDurumRozeti(r["kalem_durum"])
            };
            bsatirlar.Add(bsatir.ToArray());
        }
        var btablo = Ui.Tablo(new[]
        {
            new TabloSutunu(string.Empty, genislik: "34"), new TabloSutunu("Adet", genislik: "100"), new TabloSutunu("Barkod", genislik: "Auto"),
            new TabloSutunu("Müşteri", false, "1.3*", 120), new TabloSutunu("Parça", false, "1.6*", 130),
            new TabloSutunu("İşlem / RAL", genislik: "Auto"), new TabloSutunu("m²", true, "Auto"), new TabloSutunu("kg", true, "Auto"),
            new TabloSutunu("Askı", true, "Auto"), new TabloSutunu("Termin", genislik: "Auto"), new TabloSutunu("Durum", genislik: "Auto")
        }, bsatirlar, bos: "Bu hatta planlanmayı bekleyen kalem yok.");
        // Announces changes to "parti" and "kabul" with id 0, then redraws.
        Action bitti = () => { KayitIslemleri.Duyur("parti", 0); KayitIslemleri.Duyur("kabul", 0); b.Yenile(); };
        var yeniden = new CheckBox { Content = "Yeniden işlem partisi (gelir yazılmaz)", VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var islem = KhArayuz.Satir(
            yaz ? yeniden : null,
            yaz ? Ui.Buton("Seçilenlerle parti oluştur", "ana", "ekle", () => Olustur(app, hatId, tarih, secimler, yeniden.IsChecked == true, PartileriTara().Count, bitti)) : null,
            yaz ? Ui.Buton("Otomatik grupla (işlem türü + RAL, hat kapasitesine göre)", "ikincil", "katman", () => Otomatik(app, hat, tarih, PartileriTara().Count, bitti)) : null);
        islem.Margin = new System.Windows.Thickness(14, 4, 14, 12);
        g.Children.Add(Ui.Kart(Ui.Dikey(6, btablo, islem), "Planlanmayı bekleyen kalemler (" + bekleyenler.Count + ")"));
        g.Children.Add(Ui.Ipucu("Kurallar: bir partide tek işlem türü ve toz boyada tek renk (RAL + parlaklık + doku) olur; kapalı hacimli, deliksiz parça onaylanmadan galvanize alınmaz; galvaniz ve ısıl işlemde azami şarj ağırlığı aşılamaz. Renk sıralaması toz kartındaki açıklık değerini, yoksa RAL tablosunu kullanır."));
        return new SayfaIcerigi(g) { AltBaslik = hat.Metin("ad") };
    }

    /// <summary>Seçilen kalemlerden yeni parti oluşturur ve toz stoğunun yeterliliğini
    /// bildirir.</summary>
    private static void Olustur(Uygulama app, long hatId, string tarih, List<(CheckBox sec, SayiAlani adet, long kalemId)> secimler,
        bool yeniden, int mevcut, Action bitti)
    {
        // Only ticked rows with a quantity above zero become lines, so Deger is non-null inside
        // the Select. The cast truncates, so 12.7 becomes 12.
        var satirlar = secimler.Where(s => s.sec.IsChecked == true && s.adet.Deger is > 0).Select(s => new Kayit
        {
            ["kabul_kalem_id"] = s.kalemId,
            ["adet"] = (long)s.adet.Deger!.Value
        }).ToList();
        if (satirlar.Count == 0)
        {
            app.Bildir("uyari", "Partiye alınacak kalemleri seçin ve adet girin.");
            return;
        }
        long pid = 0;
        // The batch and its item lines go in a single Kaydet call. If Dene reports failure, the
        // method returns without refreshing.
        if (!KayitIslemleri.Dene(app, () => pid = app.Kaydet("parti", new Kayit
            {
                ["ekipman_id"] = hatId,
                ["plan_tarihi"] = tarih,
                ["sira"] = mevcut + 1,
                ["durum"] = "planlandi",
                ["yeniden_islem"] = yeniden ? 1 : 0
            }, kalemler: satirlar)))
        {
            return;
        }

        // Re-read because parti_no, doluluk_yuzde and teorik_toz_kg are not set here and are only
        // available on the stored record.
        var p = app.Bul("parti", pid)!;
        app.Bildir("basari", p.Metin("parti_no") + " partisi oluşturuldu" + (p["doluluk_yuzde"] is { } d ? " (doluluk %" + Tr.SayiBicim(d, 0) + ")" : string.Empty) + ".");
        // Compared with false so that a null result gives no warning.
        if (Kh.TozYeterli(app, p) == false)
        {
            app.Bildir("uyari", "Toz stoğu bu parti için yetersiz ya da RAL'e uygun toz kartı yok (teorik ihtiyaç " + Tr.SayiBicim(p["teorik_toz_kg"], 1) + " kg).");
        }

        bitti();
    }

    /// <summary>Otomatik parti: bekleyen kalemler işlem türü + RAL anahtarı bazında gruplanır, hat
    /// kapasitesine göre bölünür.</summary>
    public static int Otomatik(Uygulama app, Kayit hat, string tarih, int mevcut, Action bitti)
    {
        // The key list keeps groups in first-seen order instead of relying on dictionary
        // enumeration.
        var gruplar = new Dictionary<string, List<Kayit>>(StringComparer.Ordinal);
        var anahtarlar = new List<string>();
        foreach (var r in Kh.BekleyenKalemler(app, hat))
        {
            if (r.Metin("kalem_durum") == "onay_bekliyor")
            {
                continue;
            }
            // Type and RAL key together form the group, so different process types or colours
            // never share a batch.
            var anahtar = r.Metin("tur") + "|" + r.Metin("ral_anahtar");
            if (!gruplar.TryGetValue(anahtar, out var satirlar))
            {
                gruplar[anahtar] = satirlar = [];
                anahtarlar.Add(anahtar);
            }
            satirlar.Add(r);
        }

        // Incremented before each save and decremented on failure, so the next batch reuses the
        // number.
        var partiSira = mevcut;
        var olusan = 0;
        var hatalar = new List<string>();
        // Saves one batch from the collected lines and ignores an empty list. Validation and
        // application errors are collected so other groups continue; other exceptions propagate.
        void Yaz(List<Kayit> satirlar)
        {
            if (satirlar.Count == 0)
            {
                return;
            }
            try
            {
                app.Kaydet("parti", new Kayit
                {
                    ["ekipman_id"] = hat.Id,
                    ["plan_tarihi"] = tarih,
                    ["sira"] = ++partiSira,
                    ["durum"] = "planlandi"
                }, kalemler: satirlar);
                olusan++;
            }
            catch (DogrulamaHatasi e)
            {
                partiSira--;
                hatalar.Add(string.Join(" ", e.Hatalar.Values));
            }
            catch (Hata e)
            {
                partiSira--;
                hatalar.Add(e.Message);
            }
        }

        foreach (var grup in anahtarlar.Select(k => gruplar[k]))
        {
            var satirlar = new List<Kayit>();
            // Load of the batch being filled, in kg or in hangers depending on the branch below.
            // It resets for each group.
            decimal yuk = 0;
            foreach (var r in grup)
            {
                var kalan = r.Tam("bekleyen_adet");
                // Ağırlık bazlı işlemlerde (ısıl işlem, galvaniz) azami şarj ağırlığı,
                // diğerlerinde askı kapasitesi sınırdır
                decimal kg = 0, azami = 0;
                // In the kg branch, kg means weight per piece, total kg / adet. If neither branch
                // applies, both stay 0 and the whole remaining quantity goes into the current
                // batch.
                if (Kh.KgBazli.Contains(r.Metin("tur")) && hat.Ondalik("max_sarj_kg") > 0 && r.Tam("adet") > 0)
                {
                    kg = r.Ondalik("kg") / r.Tam("adet");
                    azami = hat.Ondalik("max_sarj_kg");
                }
                else if (hat.Tam("aski_kapasitesi") > 0 && !r.Bos("parca_karti_id"))
                {
                    // Here kg means hangers per piece, 1 / per-hanger count, and azami is the
                    // hanger capacity. Four per hanger gives 0.25.
                    var adetTasi = app.Db.DegerTam("SELECT `aski_basina_adet` FROM `parca_karti` WHERE `id` = ?", r.Tam("parca_karti_id"));
                    if (adetTasi > 0)
                    {
                        kg = 1m / adetTasi;
                        azami = hat.Tam("aski_kapasitesi");
                    }
                }
                while (kalan > 0)
                {
                    long alinan;
                    if (kg <= 0 || azami <= 0)
                    {
                        alinan = kalan;
                    }
                    else
                    {
                        // Pieces that fit in the remaining capacity. The tiny epsilon keeps an
                        // exact fit from rounding down. Capacity 50, load 48 and 0.25 per piece
                        // give 8.
                        alinan = (long)Math.Floor((azami - yuk) / kg + 0.000000001m);
                        if (alinan <= 0)
                        {
                            // When the batch is full it is saved and a fresh one started with a
                            // full batch's worth. Max(1, …) lets a piece heavier than capacity go
                            // alone, so the loop still ends.
                            Yaz(satirlar);
                            satirlar = [];
                            yuk = 0;
                            alinan = Math.Max(1, (long)Math.Floor(azami / kg + 0.000000001m));
                        }
                        // Example: capacity 500 kg, 30 kg per piece, 40 pieces. The first batch
                        // takes 16 (480 kg). The remaining 20 kg fits none, so it flushes and
                        // takes 16, then flushes again and takes 8.
                        alinan = Math.Min(alinan, kalan);
                    }
                    satirlar.Add(new Kayit { ["kabul_kalem_id"] = r.Id, ["adet"] = alinan });
                    yuk += alinan * kg;
                    kalan -= alinan;
                }
            }
            // Flushes the group's last partial batch, so a batch never spans two groups.
            Yaz(satirlar);
        }

        // When nothing was created the warning says no eligible items exist, even if failures were
        // the cause; those errors follow separately.
        app.Bildir(olusan > 0 ? "basari" : "uyari", olusan > 0 ? $"{olusan} parti oluşturuldu (işlem türü ve RAL'e göre gruplandı, hat kapasitesine göre bölündü)." : "Bu hatta planlanacak uygun kalem yok.");
        // Shows up to four distinct error messages.
        foreach (var h in hatalar.Distinct().Take(4))
        {
            app.Bildir("hata", h);
        }

        // Refreshes only when at least one batch was created.
        if (olusan > 0)
        {
            bitti?.Invoke();
        }
        return olusan;
    }

    /// <summary>Renk sıralama: planlı partileri toz kartındaki açıklık değerine göre açıktan koyuya
    /// dizer; toz kartı yoksa RAL tablosundaki parlaklığı kullanır. Renk değişimi en aza iner.</summary>
    public static void Sirala(Uygulama app, List<Kayit> tum, long renkDk, Action bitti)
    {
        // Only planned batches move. They are numbered after the others, so with 2 non-planned and
        // 3 planned batches the planned ones get 3, 4 and 5.
        var planli = tum.Where(p => p.Metin("durum") == "planlandi").ToList();
        var basla = tum.Count - planli.Count;
        var eski = Kh.RenkDegisim(planli);
        var yeni = Kh.RenkSirala(app, planli);
        if (!KayitIslemleri.Dene(app, () => app.Db.Islem(() =>
        {
            for (var i = 0; i < yeni.Count; i++)
            {
                // Saves only rows whose sequence changes, silently, inside one app.Db.Islem call.
                // If Dene fails, there is no message and no refresh.
                if (yeni[i].Tam("sira") != basla + i + 1)
                {
                    app.Kaydet("parti", new Kayit { ["sira"] = basla + i + 1 }, yeni[i].Id, null, KaydetSecenek.SessizSecenek);
                }
            }
        })))
        {
            return;
        }

        var sonra = Kh.RenkDegisim(yeni);
        // Reports the colour changes before and after, and the cleaning time as changes × renkDk.
        app.Bildir("basari", "Planlı partiler açıktan koyuya dizildi. Renk değişimi " + eski + " → " + sonra + " (kabin temizliği " + (sonra * renkDk) + " dk).");
        bitti?.Invoke();
    }
}
