/*
 * Sets up, runs and tears down the mirror plugin over Unity's lifecycle. Awake binds every BepInEx
 * setting the rest of the class reads, resets the one-run SelfTarget toggle, clamps two
 * first-person offsets, hooks Camera.onPreCull and applies the Harmony patches. Update runs an
 * optional one-time delayed prefab dump and the debug keys. It then calls a fixed chain of
 * per-frame updates (test rig, reflection probe, real mirror, disc tilt, net receivers, binocular
 * reskins) and eases the screen-glare alpha toward its target. OnDestroy reverses Awake and frees
 * what the class created, including the texture GetFakeReflectionTex builds and caches.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SunMirror
{
    public partial class Plugin : BepInEx.BaseUnityPlugin
    {
        /// <summary>
        /// Runs once per plugin instance, so every setting is bound here before any per-frame code
        /// can read it; Config.Bind returns the value already saved in the config file when there
        /// is one, otherwise it creates the entry with the given default.
        /// </summary>
        private void Awake()
        {
            // Log and Instance are assigned before anything else because later steps in this
            // method (the SelfTarget warning, the Harmony messages) write through Log.
            Log = Logger; Instance = this;

            _equipKey = Config.Bind("Controls", "EquipKey", Key.G, "Взять/убрать зеркало.");
            _useKey = Config.Bind("Controls", "UseKey", Key.F, "Держать — светить зайчиком.");
            _selfTestKey = Config.Bind("Controls", "SelfTestKey", Key.H, "DEBUG: эмоут+падение на себе.");
            _thirdPersonKey = Config.Bind("Controls", "ThirdPersonKey", Key.C, "DEBUG: вид со стороны (посмотреть на себя).");
            _giveKey = Config.Bind("Controls", "GiveBinocularsKey", Key.B, "DEBUG: выдать бинокль в руку (тест рескина).");
            _tpDistance = Config.Bind("Controls", "ThirdPersonDistance", 2.8f, "Дистанция камеры со стороны.");
            _range = Config.Bind("Spot", "Range", 150f, "Дальность (метры).");
            _spotSize = Config.Bind("Spot", "Size", 0.5f, "Базовый диаметр пятна (вблизи).");
            // Read together with Spot/Size, the defaults give 0.5 + 0.009 × 60 = 1.04 m at 60 m,
            // which is the "about a metre" the description quotes.
            _spread = Config.Bind("Spot", "SpreadPerMeter", 0.009f,
                "Прибавка к диаметру на метр (рассеяние). 0.009 — настоящая " +
                "расходимость солнечного зайчика: угловой размер Солнца 0,53 градуса " +
                "даёт ~9 мм на метр. На 60 м пятно около метра.");
            _spotGlow = Config.Bind("Spot", "Glow", 14f, "Яркость прожектора.");
            _selfBlindDelay = Config.Bind("Debug", "SelfBlindDelaySeconds", 8f,
                "Через сколько секунд после F2 ослепить тебя самого. Нужно, чтобы " +
                "успеть залезть на скалу и посмотреть, что ослепление и падение делают " +
                "с тем, кто висит на стене.");
            _useLight = Config.Bind("Spot", "UseLight", true,
                "Подсвечивать место попадания настоящим источником света. Выключить, " +
                "если на соседних поверхностях заметно мерцание.");
            _heightFactor = Config.Bind("Spot", "HeightFactor", 2f,
                "Высота источника = размер×это (больше = мягче край).");
            _lightReach = Config.Bind("Spot", "LightReachBeyond", 0.3f,
                "На сколько метров прожектор светит за поверхность попадания. Больше — мягче край пятна, но начинает подсвечивать то, что стоит за целью.");
            _smooth = Config.Bind("Spot", "SmoothSpeed", 22f, "Сглаживание хода пятна (больше = резче/быстрее).");
            _showSprite = Config.Bind("Spot", "ShowSprite", true, "Яркий спрайт в центре пятна.");
            _spriteBright = Config.Bind("Spot", "SpriteBrightness", 2.4f,
                "Яркость зайчика. Больше 1 — уходит в пересвет и ловит блум; на " +
                "ярком песке меньше 1.5 не читается.");
            _ringStrength = Config.Bind("Spot", "ContrastRing", 0f,
                "ОПЫТНОЕ, по умолчанию выключено. Тёмный ободок вокруг зайчика: " +
                "аддитивное пятно на ярком песке не читается, ободок затемняет " +
                "фон по краю и возвращает контраст. Включать значением 0.3-0.6.");
            _requireSun = Config.Bind("Spot", "RequireSunlight", true,
                "Светить только когда солнце падает на игрока (день и не в тени).");

            _fallSeconds = Config.Bind("Effect", "FallSeconds", 1.6f, "Секунд рэгдолла.");
            _fallShake = Config.Bind("Effect", "FallShake", 0.6f, "Тряска экрана.");
            _fallAtMax = Config.Bind("Emote", "FallAtMaxBlind", true,
                "Ронять цель, когда накопится MaxBlindSeconds ослепления. Падение " +
                "летит штатным RPC игры, поэтому валит и тех, у кого мода нет. " +
                "Выключить, если в лобби это лишнее.");
            _applyStatuses = Config.Bind("Effect", "ApplyStatuses", false, "Spores/Drowsy (на незнакомцах может не сработать).");
            _sporesAmount = Config.Bind("Effect", "SporesAmount", 0.5f, "Кол-во Spores.");
            _drowsyAmount = Config.Bind("Effect", "DrowsyAmount", 0.4f, "Кол-во Drowsy.");
            _glareStrength = Config.Bind("Effect", "GlareStrength", 0.75f,
                "Сила засвета экрана, когда светят в тебя (0..1).");
            _useEmote = Config.Bind("Emote", "UseEmote", true, "Эмоут-реакция перед станом.");
            _emoteName = Config.Bind("Emote", "EmoteName", "Defeat",
                "Имя эмоута ослепления. Берите английский ключ из списка по клавише N (Defeat, Nono, Wave...), а НЕ локализованную подпись: локализованная зависит от языка игры и у английского игрока не сопоставится.");
            _stunDelay = Config.Bind("Emote", "StunDelaySeconds", 5f,
                "Секунд светить в глаза до падения (эмоут+звёздочки всё это время).");
            _blindHoldSeconds = Config.Bind("Emote", "BlindHoldSeconds", 6f,
                "Сколько держится ослепление после попадания зайчика в глаза.");
            _poseFreezeDelay = Config.Bind("Emote", "PoseFreezeDelay", 0.55f,
                "Через сколько секунд после начала эмоута заморозить позу (руки у глаз).");
            _rigAimTime = Config.Bind("Debug", "RigAimSeconds", 1f,
                "Сколько зеркало-стенд наводит зайчика до ослепления.");
            _debugKeys = Config.Bind("Debug", "DebugKeys", false,
                "Отладочные клавиши (B K L J C H U N P M O F5-F12 и подстройка " +
                "наклона). По умолчанию выключены: обычному игроку они не нужны.");
            _freezeNoon = Config.Bind("Debug", "FreezeNoon", false,
                "Держать игровое время на полудне. Для отладки и съёмки: иначе " +
                "солнце садится посреди работы и зайчик перестаёт работать.");
            _autoJoinRoom = Config.Bind("Debug", "AutoJoinHandshakeRoom", false,
                "Отладка на одной машине: при запуске сам войти в комнату, имя " +
                "которой хост положил в sunmirror_room.txt (клавиша F7). Ставится " +
                "только на втором клиенте.");
            // The auto-join coroutine starts only if the setting is already true at startup;
            // turning it on later through the config has no effect until the next launch, because
            // Awake does not run again.
            if (_autoJoinRoom.Value) StartCoroutine(AutoJoinLoop());

            _selfTarget = Config.Bind("Debug", "SelfTarget", false,
                "Луч всегда бьёт в тебя — тест эффекта без второго игрока (клавиша J). " +
                "Сбрасывается при каждом запуске: это тумблер на один заход, а не настройка.");
            // A saved true is written back as false and the file is saved right away, so the next
            // launch starts with it off. Any change made while playing lasts only for the current
            // run.
            if (_selfTarget.Value)
            {
                _selfTarget.Value = false;
                Config.Save();
                Log.LogWarning("Debug/SelfTarget был включён в конфиге — выключил. " +
                               "Иначе зайчик слепил бы тебя самого, а не цель. Включается клавишей J на один заход.");
            }
            _blindOn = Config.Bind("Emote", "BlindStars", true,
                "Ослепление со звёздочками над головой (Affliction_Blind).");
            _blindAfflictionSeconds = Config.Bind("Emote", "BlindAfflictionSeconds", 0.6f,
                "Мин. длительность нативного Affliction_Blind за одно " +
                "обновление (сетевое, видно всем). Это же задаёт, насколько " +
                "эффект переживает уход луча у игроков без мода.");
            _spiralEyesNet = Config.Bind("Emote", "SpiralEyesForEveryone", true,
                "Показывать спиральные глаза и игрокам БЕЗ мода, родным методом " +
                "игры. Рот так передать нельзя — у него сетевого пути нет, он " +
                "остаётся только у владельцев мода.");
            _rootVictim = Config.Bind("Emote", "RootVictim", true,
                "Прибивать ослеплённого на месте штатным механизмом игры " +
                "(RPCA_Stick). Это единственное обездвиживание, которое видит игрок " +
                "без мода. Игра сама отпускает через 4 секунды. На карабкающихся не применяется.");
            _chargeDrain = Config.Bind("Emote", "BlindChargeDrain", 0.5f,
                "Как быстро стекает накопленное ослепление, когда луч ушёл с глаз " +
                "(доля от реального времени). 1.0 — стекает ровно столько же, " +
                "сколько копилось; 0 — не стекает вовсе, цель запоминает всё.");
            _synthVolume = Config.Bind("Emote", "SynthVolume", 0.55f,
                "Громкость своего (синтезированного) звука.");
            _synthPitch = Config.Bind("Emote", "SynthPitch", 1f,
                "Высота своего звука. 0.8 — ниже и глуше, 1.3 — выше и звонче.");
            _reactionEvery = Config.Bind("Emote", "ReactionEverySeconds", 1.2f,
                "Как часто повторять удар головой и звук при непрерывном ослеплении. " +
                "Защита от «пулемёта» при поводке луча по лицу.");
            _netSendEvery = Config.Bind("Emote", "NetSendEverySeconds", 0.25f,
                "Как часто слать ослепление по сети, пока луч на цели (каждый кадр — флуд).");
            _flinch = Config.Bind("Emote", "VanillaFlinch", true,
                "Отдёргивание головы при попадании. Единственное, что физически " +
                "чувствует игрок БЕЗ мода: сетевой метод самой игры.");
            _flashEmission = Config.Bind("Model", "FlashEmission", 2.2f,
                "Яркость свечения зеркала во время свечения зайчиком. Выше 3 начинает " +
                "раскачивать автоэкспозицию игры, и вся сцена заметно пульсирует.");
            _flashPulse = Config.Bind("Model", "FlashPulseAmount", 0.06f,
                "Насколько свечение зеркала пульсирует (доля от яркости). Было 0.3 — " +
                "именно это и давало мерцание всей сцены. 0 — ровное свечение.");
            _flashPulseSpeed = Config.Bind("Model", "FlashPulseSpeed", 12f,
                "Скорость пульсации свечения. 12 даёт период около полусекунды.");
            _signalGrow = Config.Bind("Spot", "SignalGrowPerMeter", 0.02f,
                "Насколько вспышка на зеркале растёт с каждым метром — чтобы её было видно издалека.");
            _signalMax = Config.Bind("Spot", "SignalMaxSize", 3.5f,
                "Потолок размера вспышки. Без него на дальней дистанции зеркало заслоняет пол-экрана.");
            _maxBlind = Config.Bind("Emote", "MaxBlindSeconds", 4f,
                "Потолок накопленного ослепления: после него цель роняет и наступает пауза. " +
                "Совпадает с 4 секундами, через которые игра сама снимает удержание, — иначе " +
                "между освобождением и падением образуется разрыв.");
            _beamLinger = Config.Bind("Emote", "BeamLingerSeconds", 0.4f,
                "Сколько ослепление держится после ухода луча с глаз. Держит эффект между " +
                "сетевыми посылками, поэтому должно быть больше NetSendEverySeconds (0.25).");
            _cooldown = Config.Bind("Emote", "CooldownSeconds", 4f,
                "Пауза, в течение которой ту же цель ослепить нельзя. Защита от удержания в цикле.");
            _eyesOnly = Config.Bind("Emote", "EyesOnly", true,
                "Слепить только при попадании в голову. Выключить — слепит попадание в любую часть тела, как было в 0.1.3.");
            _eyesRadius = Config.Bind("Emote", "EyesRadius", 0.45f,
                "Радиус вокруг головы (в метрах), в котором попадание считается попаданием в глаза. " +
                "Прямое попадание в коллайдер головы засчитывается всегда, независимо от радиуса. " +
                "Меньше 0.25 — попасть почти невозможно, больше 0.6 — ловит плечи и грудь.");
            _flinchForce = Config.Bind("Emote", "VanillaFlinchForce", 14f,
                "Сила отдёргивания головы. Больше 30 валит персонажа — нам нужно вздрагивание, а не нокдаун.");
            _staggerForce = Config.Bind("Emote", "StaggerForce", 9f,
                "Толчок всего тела в момент попадания — жертву качает назад. 0 — выключить. Больше 20 валит с ног.");
            _wobbleForce = Config.Bind("Emote", "WobbleForce", 7f,
                "Сила покачивания, пока держится ослепление. Жертва топчется и шатается, прикрывая лицо. 0 — стоять столбом.");
            _wobbleEvery = Config.Bind("Emote", "WobbleEverySeconds", 0.35f,
                "Как часто толкать при покачивании. Меньше — суетливее.");
            _shakeOffForce = Config.Bind("Emote", "ShakeOffForce", 11f,
                "Встряс в момент, когда луч ушёл — чтобы конец эффекта тоже читался. 0 — выключить.");
            _emoteB = Config.Bind("Emote", "BlindEmoteB", "A_Scout_Emote_Nono",
                "Второй эмоут, с которым чередуется основной: жертва то закрывается руками, " +
                "то отмахивается. Пусто — держать одну позу, как раньше. Список имён печатает клавиша N.");
            _emoteSwapEvery = Config.Bind("Emote", "EmoteSwapSeconds", 1.1f,
                "Как часто чередовать позу со вторым эмоутом. 0 — не чередовать, держать только первую позу.");
            _emoteFirstHold = Config.Bind("Emote", "EmoteFirstHoldSeconds", 1.5f,
                "Сколько держать первую позу (руки к глазам), прежде чем начать чередование со " +
                "вторым эмоутом. Это и задаёт порядок: сначала закрылся, потом отмахивается.");
            _blindSfx = Config.Bind("Emote", "BlindSfxName", "synth:bell",
                "Звук при попадании в глаза. Пусто — без звука. Свои варианты: " +
                "synth:bell, synth:shing, synth:sparkle, synth:wobble, synth:zap, synth:hum. " +
                "Можно подставить и звук игры — список печатает клавиша N.");
            _nativeBlindOnSelf = Config.Bind("Emote", "NativeBlindOnSelf", false,
                "Вешать нативное ослепление игры (с экранной пеленой) на СЕБЯ. Для тестов " +
                "обычно false — слепит только звезда.");
            _blindMouth = Config.Bind("Emote", "BlindMouthName", "",
                "Рот ослеплённого: имя варианта из Customization.mouths (список " +
                "печатает клавиша N). Пусто — рот не менять.");
            _poseFreezeAt = Config.Bind("Emote", "PoseFreezeAt", 0.35f,
                "Кадр клипа эмоута (0..1), на котором держим позу. Подбор в игре: F9 раньше, F10 позже.");
            _poseSwing = Config.Bind("Emote", "PoseSwing", 0.07f,
                "Насколько водить кадр позы туда-обратно вокруг PoseFreezeAt. 0 — застывшая поза, как было. " +
                "Это и даёт движение рук у лица.");
            _poseSwingSpeed = Config.Bind("Emote", "PoseSwingSpeed", 4.5f, "Скорость этого покачивания позы.");
            _poseLoop = Config.Bind("Emote", "PoseLoop", true,
                "Проигрывать эмоут по кругу всё время ослепления. Выключить — держать один кадр " +
                "(PoseFreezeAt), как было в 0.1.3.");
            _poseLoopSpeed = Config.Bind("Emote", "PoseLoopSpeed", 0.6f,
                "Скорость прокрутки эмоута по кругу. Больше — быстрее жмурится.");
            _poseLoopSpan = Config.Bind("Emote", "PoseLoopSpan", 0.3f,
                "Какую долю клипа гонять по кругу, начиная с PoseFreezeAt. Весь клип (1.0) опускает " +
                "руки в конце — поэтому берём только участок, где руки у лица.");
            _mirrorItemName = Config.Bind("Model", "MirrorItemName", "Frisbee",
                "Английское имя предмета-зеркала (Item.UIData.itemName). Зайчик работает только когда " +
                "этот предмет реально в руках.");
            _sfxFilter = Config.Bind("Emote", "SfxAuditionFilter",
                "sunspray|badgepopup|amulet|jingle|ping|petrify|curse|morale|banana|airhorn|uhhh|scoutshonor",
                "Подбор звука: клавиша . проигрывает следующего кандидата, , повторяет текущего. " +
                "Несколько подстрок через '|', кандидаты идут в этом порядке. Понравившееся имя вписать в BlindSfxName.");
            _showModel = Config.Bind("Model", "ShowModel", true, "Показывать модель зеркала в руке.");
            _backPlate = Config.Bind("Model", "BackPlate", true,
                "Непрозрачная задняя крышка с надписью SIGNAL MIRROR. Без неё изнанка зеркала тоже " +
                "отражает, потому что у меша один материальный слот.");
            _backPlateGap = Config.Bind("Model", "BackPlateGap", 0.006f,
                "Зазор между зеркальной плоскостью и задней крышкой (метры). Мало — крышка проступает " +
                "сквозь зеркало, много — виден торец.");
            _backPlateScale = Config.Bind("Model", "BackPlateScale", 0.92f,
                "Размер крышки относительно диска. Меньше 1, чтобы по краю оставался ободок самого зеркала.");
            _prefabDumpAtStart = Config.Bind("Debug", "PrefabDumpSecondsAfterStart", 0f,
                "Через сколько секунд после запуска вывести список префабов самому, без клавиши G. 0 — не выводить.");
            // Stores an absolute realtimeSinceStartup deadline instead of a delay, e.g. a setting
            // of 30 at startup time 12 gives 42; Update compares against it each frame, and a
            // setting of 0 or less leaves the field untouched.
            if (_prefabDumpAtStart.Value > 0f) _prefabDumpAt = Time.realtimeSinceStartup + _prefabDumpAtStart.Value;
            _prefabFilter = Config.Bind("Debug", "PrefabDumpFilter", "vfx",
                "Подстрока для списка префабов по клавише G. Пусто — вывести все (их тысячи). Несколько подстрок через '|'.");
            _ownIcon = Config.Bind("Model", "ReplaceInventoryIcon", true,
                "Подменять иконку предмета в инвентаре: иначе зеркало показывается в слоте как обычная тарелочка.");
            _targetSize = Config.Bind("Model", "BaseSize", 0.3f, "Габарит модели (метры).");
            _heldScale = Config.Bind("Model", "HeldScale", 1f, "Множитель масштаба.");
            _offX = Config.Bind("Model", "HeldOffsetX", 0.18f, "Смещение: вправо.");
            _offY = Config.Bind("Model", "HeldOffsetY", -0.12f, "Смещение: вниз.");
            _offZ = Config.Bind("Model", "HeldOffsetZ", 0.45f, "Смещение: вперёд.");
            _yaw = Config.Bind("Model", "HeldYaw", 0f, "Поворот Y.");
            _pitch = Config.Bind("Model", "HeldPitch", 0f, "Поворот X.");
            _roll = Config.Bind("Model", "HeldRoll", 0f, "Поворот Z.");
            _reskinEnabled = Config.Bind("Reskin", "Enabled", true, "Превращать бинокль в зеркало (рескин).");
            _reskinScale = Config.Bind("Reskin", "Scale", 0.22f, "Габарит модели зеркала на бинокле (метры).");
            _rOffX = Config.Bind("Reskin", "OffsetX", 0f, "Смещение модели: вправо.");
            _rOffY = Config.Bind("Reskin", "OffsetY", 0f, "Смещение модели: вверх.");
            _rOffZ = Config.Bind("Reskin", "OffsetZ", 0f, "Смещение модели: вперёд.");
            _rYaw = Config.Bind("Reskin", "Yaw", 0f, "Поворот Y.");
            _rPitch = Config.Bind("Reskin", "Pitch", 0f, "Поворот X.");
            _rRoll = Config.Bind("Reskin", "Roll", 0f, "Поворот Z.");
            _glintOn = Config.Bind("Reskin", "Glint", true, "Солнечный блик-вспышка на зеркале.");
            _glintSize = Config.Bind("Reskin", "GlintSize", 0.5f, "Размер блика в покое (метры).");
            _glintFlashMul = Config.Bind("Reskin", "GlintFlashMultiplier", 5f,
                "Во сколько раз блик раздувается при наводке на тиммейта (вспышка ослепления).");
            _viewLowerY = Config.Bind("Reskin", "ViewLowerY", 0.45f, "Опустить хват (руки+зеркало) в 1-м лице вниз, метры.");
            _viewFwd = Config.Bind("Reskin", "ViewForward", 0.1f, "Сдвинуть хват вперёд в 1-м лице, метры.");
            _discTilt = Config.Bind("Reskin", "DiscTilt", 65f, "Наклон тарелочки, чтобы зеркальная сторона смотрела вперёд (градусы).");
            _realMirrorOn = Config.Bind("Reflection", "RealMirror", true,
                "Настоящее зеркало шейдером игры GD/Mirror (камера в текстуру). Дороже всего.");
            _realMirrorRes = Config.Bind("Reflection", "RealMirrorResolution", 256,
                "Разрешение текстуры отражения (64..512). Меньше = дешевле.");
            _realMirrorEvery = Config.Bind("Reflection", "RealMirrorEveryNthFrame", 2,
                "Обновлять отражение раз в N кадров. Больше = дешевле.");
            _reflProbeOn = Config.Bind("Reflection", "Enabled", false,
                "Отражение окружения через кубическую карту. ДОРОГО, может лагать.");
            _reflRefresh = Config.Bind("Reflection", "RefreshSeconds", 1.5f,
                "Как часто пересниматькубическую карту. Больше = дешевле.");
            _reflRes = Config.Bind("Reflection", "Resolution", 128,
                "Разрешение кубической карты (64/128/256). Меньше = дешевле.");
            // Clamps the stored values and writes them back into the entries, so a hand-edited 1.2
            // for ViewLowerY becomes 0.8 and a ViewForward of -0.9 becomes -0.5 before any code
            // reads them.
            _viewLowerY.Value = Mathf.Clamp(_viewLowerY.Value, 0f, 0.8f);
            _viewFwd.Value = Mathf.Clamp(_viewFwd.Value, -0.5f, 0.5f);
            // Camera.onPreCull is a static event, so this subscription outlives the component
            // unless OnDestroy removes it, which it does first in its teardown.
            Camera.onPreCull += OnCamPreCull;
            // A failing PatchAll is only logged: Awake still finishes, with settings bound and the
            // pre-cull hook in place, so the parts that do not rely on the patches can still run.
            try
            {
                // The Harmony instance carries this plugin's Id, which is what lets OnDestroy's
                // UnpatchSelf remove only the patches this plugin applied.
                _harmony = new Harmony(Id);
                _harmony.PatchAll();
                Log.LogInfo("Harmony patched (reskin + suppress zoom).");
            }
            catch (Exception e)
            {
                Log.LogWarning("Harmony patch failed: " + e.GetType().Name + ": " + e.Message);
            }
            Log.LogInfo(string.Format("Plugin {0} loaded. Equip={1}, Use(hold)={2}, SelfTest={3}",
                Name, _equipKey.Value, _useKey.Value, _selfTestKey.Value));
        }

        /// <summary>
        /// Teardown runs in one try block, so an exception at any step skips every later step and
        /// is logged as a warning instead of reaching Unity.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                // The pre-cull hook is removed first and the blind restore and unstick run next,
                // before any object or asset below is destroyed.
                Camera.onPreCull -= OnCamPreCull;
                RestoreAllBlinds();
                EmergencyUnstick();
                // FindObjectsByType with FindObjectsSortMode.None returns the scene's active
                // Transforms in no set order; only those whose name starts with "SunMirror" are
                // handled.
                foreach (Transform tr in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                {
                    if (tr == null || !tr.name.StartsWith("SunMirror")) continue;
                    // SunMirrorTilt is treated differently from other SunMirror objects: its
                    // children are moved up to its own parent, keeping their world pose (true), so
                    // destroying the tilt object does not take them with it.
                    if (tr.name == "SunMirrorTilt")
                    {
                        // Walks the children from the last index down because SetParent removes a
                        // child from this list, and counting upward would skip every other child
                        // as the indices shift.
                        for (int i = tr.childCount - 1; i >= 0; i--)
                            tr.GetChild(i).SetParent(tr.parent, true);
                    }
                    // Destroy is deferred to the end of the frame, so objects found later in this
                    // loop are still valid while the loop runs.
                    Destroy(tr.gameObject);
                }
                DestroyOurComponents();
                _reskins.Clear();
                _mirroredCovers.Clear();
                // Material and textures created at runtime are assets, not scene objects, so they
                // are destroyed here explicitly and the fields are nulled; a later
                // GetFakeReflectionTex call would then build a fresh texture.
                if (_mirrorMat != null) { Destroy(_mirrorMat); _mirrorMat = null; }
                if (_flareTex != null) { Destroy(_flareTex); _flareTex = null; }
                if (_reflTex != null) { Destroy(_reflTex); _reflTex = null; }
                // Clearing _donorSearched together with _donorMat lets the donor material search
                // run again instead of trusting a result left from before teardown.
                _donorMat = null;
                _donorSearched = false;
                _discMesh = null;
                _tiltPivot = null;
                _glintTf = null;
                // The five GameObject fields are collected into one array so each is destroyed
                // once, with null entries skipped; the fields themselves are nulled a few lines
                // further down.
                foreach (GameObject go in new[] { _mirrorPrototype, _held, _spotQuad, _spotLightGo, _signal })
                {
                    if (go != null) Destroy(go);
                }
                if (_tpCam != null) Destroy(_tpCam.gameObject);
                if (_probe != null) { Destroy(_probe.gameObject); _probe = null; }
                if (_mirrorCam != null) { Destroy(_mirrorCam.gameObject); _mirrorCam = null; }
                // Release frees the render texture's GPU memory and Destroy then removes the
                // RenderTexture object itself, after which the field is cleared.
                if (_mirrorRT != null)
                {
                    _mirrorRT.Release();
                    Destroy(_mirrorRT);
                    _mirrorRT = null;
                }
                if (_testRig != null) { Destroy(_testRig); _testRig = null; }
                _signal = null;
                _mirrorPrototype = _held = _spotQuad = _spotLightGo = null;
                _tpCam = null;
                _heldMats = null;
                _cloneGo = null;
                // Null-conditional because the Harmony constructor may have thrown in Awake,
                // leaving _harmony unset.
                _harmony?.UnpatchSelf();
                _harmony = null;
                Log.LogInfo("SunMirror unloaded cleanly.");
            }
            catch (Exception e)
            {
                Log.LogWarning("OnDestroy: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Runs every frame; all steps except the debug-key handler run whatever DebugKeys is set
        /// to.
        /// </summary>
        private void Update()
        {
            // One-time timer: the deadline is set to -1 before the dump is attempted, so a dump
            // that throws is logged once and is not retried every frame.
            if (_prefabDumpAt > 0f && Time.realtimeSinceStartup >= _prefabDumpAt)
            {
                _prefabDumpAt = -1f;
                Log.LogWarning("[AUTO] Вывожу список префабов (Debug/PrefabDumpSecondsAfterStart).");
                try { DumpPrefabs(); }
                catch (Exception e) { Log.LogWarning("[AUTO] Дамп упал: " + e.GetType().Name + ": " + e.Message); }
            }
            // Timing work is done only with DebugKeys on: frame time and frame count are summed
            // for an FPS figure, and a Stopwatch timestamp marks the start of this frame's own
            // work.
            bool debug = _debugKeys.Value;
            long diagStart = 0L;
            if (debug)
            {
                _fpsAccum += Time.unscaledDeltaTime; _fpsFrames++; diagStart = System.Diagnostics.Stopwatch.GetTimestamp();
            }
            // Only the debug keys need a keyboard device.
            var cur = Keyboard.current;
            if (cur != null && _debugKeys.Value) HandleDebugKeys(cur);
            // These calls run in this fixed order every frame; ReskinAllBinoculars comes before
            // SyncReskins, so syncing sees reskins created in the same frame.
            UpdateTestRig();
            UpdateReflectionProbe();
            UpdateRealMirror();
            ApplyDiscTilt();
            EnsureNetReceivers();
            ReskinAllBinoculars();
            SyncReskins();
            // The glare target is non-zero only within 0.15 s (scaled game time) of the last local
            // hit. With GlareStrength 0.75 and a view factor of 1 it is 0.75; Clamp01 caps a
            // configured 1.5 at 1.
            float viewFactor = ViewFactor();
            float glare = (UnityEngine.Time.time - _lastLocalHitTime) < 0.15f ? Mathf.Clamp01(_glareStrength.Value) * viewFactor : 0f;
            // Eases toward the target faster on the way up (9 per second) than on the way down (7
            // per second): from 0 to 0.75 takes about 0.083 s, and fading back to 0 takes about
            // 0.107 s.
            _glareAlpha = Mathf.MoveTowards(_glareAlpha, glare, Time.deltaTime * (glare > _glareAlpha ? 9f : 7f));
            // Converts elapsed Stopwatch ticks to milliseconds (ticks × 1000 / Frequency) and adds
            // them to the running total for this frame's self time; diagStart is only set when
            // debug is on, which is why the same flag guards this line.
            if (debug) _selfMs += (System.Diagnostics.Stopwatch.GetTimestamp() - diagStart) * 1000f / System.Diagnostics.Stopwatch.Frequency;
        }

        /// <summary>
        /// Builds the procedural reflection texture on first call and caches it in _reflTex; every
        /// later call returns that same instance until OnDestroy destroys it and clears the field.
        /// </summary>
        internal Texture2D GetFakeReflectionTex()
        {
            if (_reflTex != null) return _reflTex;
            int w = 128, h = 128;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // Clamp wrap mode keeps samples near an edge from picking up colour from the opposite
            // edge of the gradient.
            t.wrapMode = TextureWrapMode.Clamp;
            Color sky = new Color(0.55f, 0.74f, 0.96f), day = new Color(0.97f, 0.99f, 1f);
            Color ground = new Color(0.52f, 0.53f, 0.58f), nadir = new Color(0.24f, 0.25f, 0.3f);
            // Texture2D row 0 is the bottom, so fy runs from 0 at the bottom (dark nadir) to 1 at
            // the top (sky), with the horizon at 0.52.
            for (int y = 0; y < h; y++)
            {
                float fy = y / (float)(h - 1);
                // Above the horizon the row shades from near-white day colour at fy 0.52 to sky
                // blue at fy 1; below it, base2 shades from nadir at fy 0 up to ground colour at
                // 0.52.
                Color row = Color.Lerp(day, sky, Mathf.InverseLerp(0.52f, 1f, fy));
                Color base2 = Color.Lerp(nadir, ground, Mathf.InverseLerp(0f, 0.52f, fy));
                // The smoothstep crossfades the lower and upper gradients over fy 0.45 to 0.59 so
                // the horizon is soft, not a hard line. At fy 0.52 the factor is exactly 0.5,
                // giving an even mix of ground and day colour.
                float sun2 = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 0.59f, fy));
                Color baseClr = Color.Lerp(base2, row, sun2);
                for (int x = 0; x < w; x++)
                {
                    float fx = x / (float)(w - 1);
                    // Centres a bright highlight at (0.34, 0.72) in texture space; the exponent
                    // weights vertical distance 90 against horizontal 26, so the blob is wider
                    // than it is tall and reaches 1 (pure white) at its centre.
                    float dx = fx - 0.34f, dyv = fy - 0.72f;
                    float blob = Mathf.Exp(-(dx * dx * 26f + dyv * dyv * 90f));
                    // Below the horizon a vertical streak under the highlight's x fades downward:
                    // at fx 0.34 it is 0.45 right at fy 0.52 and about 0.45 × e^-3.64 ≈ 0.012 at
                    // the bottom row.
                    float bounce = fy < 0.52f ? Mathf.Exp(-dx * dx * 90f) * Mathf.Exp(-(0.52f - fy) * 7f) * 0.45f : 0f;
                    // Blob and streak can overlap near the horizon, so their sum is clamped to
                    // keep the Lerp factor within 0..1.
                    float spot = Mathf.Clamp01(blob + bounce);
                    t.SetPixel(x, y, Color.Lerp(baseClr, Color.white, spot));
                }
            }
            // SetPixel only changes the CPU-side copy; Apply uploads it to the GPU, and mipmaps
            // are not generated because the texture was created without them.
            t.Apply();
            _reflTex = t;
            return t;
        }
    }
}
